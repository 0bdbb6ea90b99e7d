using System.Text.Json.Serialization;

namespace Aqua.ZenviTro.Models;

/// <summary>pasteImages のペイロード（Images と Text は相互排他。Electron 側で一方のみ送る設計）</summary>
public record PenImage([property: JsonPropertyName("path")] string Path);

/// <summary>pasteImages / resolveSendFan 等で使用</summary>
public record PenClipboardPayload(
    [property: JsonPropertyName("images")] PenImage[]? Images,
    [property: JsonPropertyName("text")] string? Text = null
);

/// <summary>
/// Carries a single "active" flag with no default; a missing "active" field is read as false by
/// System.Text.Json rather than rejected.
/// </summary>
public record PenKeysPayload([property: JsonPropertyName("active")] bool Active);

/// <summary>stateSync のペイロード（Electron → C#、UIA 監視を有効にする用）</summary>
public record StateSyncPayload(
    [property: JsonPropertyName("pttState")] PTTState PttState,
    [property: JsonPropertyName("meetingRecording")] bool MeetingRecording = false
);

/// <summary>isRecordingShortcut のペイロード（Electron → C#、RecordingOverlay 表示要求）</summary>
public record IsRecordingShortcutPayload(
    [property: JsonPropertyName("isRecording")] bool IsRecording,
    [property: JsonPropertyName("anyApp")] bool AnyApp = false
);

/// <summary>
/// PTT OFF 直後のオンボーディング専用ホットキー入力評価モード。
/// true のときは通常の PTT キー再押下警告（penKeyDown{passthrough:false}）を抑止する。
/// </summary>
public record OnboardingHotkeyTestModePayload([property: JsonPropertyName("enabled")] bool Enabled);

/// <summary>shortcutKeyStateChanged / onboardingHotkeyTest のペイロードのキー状態の表示用イベント。</summary>
public record ShortcutKeyStateChangedPayload(
    [property: JsonPropertyName("keys")] string[] Keys,
    [property: JsonPropertyName("pressed")] bool Pressed,
    [property: JsonPropertyName("anyApp")] bool AnyApp = false
);

/// <summary>keydown のペイロード（waitingAssistant 中にユーザーが任意キーを押下した通知）</summary>
public record KeyDownPayload(
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("timestamp")] double Timestamp
);

/// <summary>
/// startAudioRecording のペイロード。<br/>
/// captureId を呼び出し側（Electron）で採番して渡し、entered / stopped イベントと
/// 直接突き合わせる。CaptureId は任意で、未指定時は null のままシリアライズ対象外となる。
/// </summary>
public record StartAudioRecordingPayload(
    [property: JsonPropertyName("deviceId")] string DeviceId,
    [property: JsonPropertyName("captureId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? CaptureId = null
);

/// <summary>
/// stopAudioRecording のペイロード。<br/>
/// ペイロード全体省略可（CaptureId / DeadlineUnixMs とも任意）。
/// </summary>
public record StopAudioRecordingPayload(
    [property: JsonPropertyName("captureId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? CaptureId = null,
    [property: JsonPropertyName("deadlineUnixMs"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? DeadlineUnixMs = null
);
