/// <summary>
/// Handles application-specific text processing for improved dictation experience.
/// Specifically targets editors with auto-generated placeholders that shouldn't be captured in context.
/// </summary>
public static class AppSpecificTextProcessing
{
    /// <summary>
    /// Check if the app is Notion (web-based or desktop client)
    /// </summary>
    public static bool IsNotionApp(string bundleId, string appName)
    {
        // Null and empty names both count as absent; only when both are absent is the check
        // skipped, so either name alone can match.
        if (string.IsNullOrEmpty(bundleId) && string.IsNullOrEmpty(appName))
        {
            return false;
        }

        // A null name becomes an empty string so the case-insensitive substring test below never
        // throws.
        var lowerBundleId = bundleId?.ToLowerInvariant() ?? "";
        var lowerAppName = appName?.ToLowerInvariant() ?? "";

        return lowerBundleId.Contains("notion") || lowerAppName.Contains("notion");
    }

    /// <summary>
    /// Check if the app is Gemini Website (not VSCode Extension)
    /// </summary>
    public static bool IsGeminiApp(string bundleId, string appName)
    {
        // The appName argument is treated as a window title here, and bundleId is ignored, so only
        // a title containing the Gemini host matches.
        if (string.IsNullOrEmpty(appName))
        {
            return false;
        }

        var lowerWindowTitle = appName.ToLowerInvariant();
        return lowerWindowTitle.Contains("gemini.google.com");
    }

    /// <summary>
    /// Remove auto-generated placeholders (e.g. block prompts, commands) from Notion document context.
    /// </summary>
    /// <returns>A tuple containing the processed content and the adjusted cursor position.</returns>
    public static (string content, int cursorPosition) RemoveNotionPlaceholders(string content, int cursorPosition)
    {
        if (string.IsNullOrEmpty(content))
        {
            return (content, cursorPosition);
        }

        // An out-of-range cursor leaves the text untouched rather than throwing from Substring.
        if (cursorPosition < 0 || cursorPosition > content.Length)
        {
            return (content, cursorPosition);
        }

        // Only a placeholder that ends exactly at the cursor is removed, and the list is checked
        // in order, so the first matching entry wins; a longer phrase that ends with a shorter
        // entry must be listed before it.
        var placeholders = new List<string>
        {
            "Add icon Add cover Add comment New page", // EN exact title placeholder
            "Write, press ‘space’ for AI, ‘/’ for commands…", // EN empty content placeholder
            "Heading 1", "Heading 2", "Heading 3", "Toggle", "To-do", "List", // EN block placeholders
            "Agregar un ícono Agregar portada Agregar comentario Nueva página", // ES exact title placeholder
            "Escribe, presiona 'Espacio' para la IA o '/' para los comandos...", // ES empty content placeholder
            "Encabezado 1", "Encabezado 2", "Encabezado 3", "Desplegable", "Lista", "Tarea", // ES block placeholders

            // Japanese
            "アイコンを追加カバー画像を追加コメントを追加新規ページ", // JP exact title placeholder
            "AI機能は半角スペースキーを、コマンドは半角「/」か全角「；」を入力…", // JP empty content placeholder
            "見出し1", "見出し2", "見出し3", "リスト", "トグル", "ToDo", // JP block placeholders
        };

        // Text after the cursor is never searched, so a placeholder there stays in the result.
        var textBeforeCursor = content.Substring(0, cursorPosition);

        foreach (var ph in placeholders)
        {
            if (textBeforeCursor.EndsWith(ph))
            {
                // Replace the placeholder with a sentence break to preserve sentence structure
                var cleanTextBeforeCursor = textBeforeCursor.Substring(0, textBeforeCursor.Length - ph.Length) + ". ";
                var textAfterCursor = content.Substring(cursorPosition);
                var newContent = cleanTextBeforeCursor + textAfterCursor;
                // The cursor moves back by the placeholder length and forward by the two-character
                // break, e.g. cursor 20 with "Toggle" (6) becomes 20 - 6 + 2 = 16.
                var newCursorPosition = cursorPosition - ph.Length + ". ".Length;
                return (newContent, newCursorPosition);
            }
        }

        return (content, cursorPosition);
    }

    /// <summary>
    /// Process Gemini-specific text for better dictation experience.
    /// </summary>
    public static (string content, int cursorPosition) ProcessGeminiText(string content, int cursorPosition)
    {
        if (string.IsNullOrEmpty(content))
        {
            return (content, cursorPosition);
        }

        if (cursorPosition < 0 || cursorPosition > content.Length)
        {
            return (content, cursorPosition);
        }

        var geminiPlaceholders = new List<string>
        {
            // English
            "Enter a prompt for Gemini", "Describe your video", "Describe your image", "Let's write or build together", "What do you want to learn?", "What do you want to research?",
            // Japanese
            "Gemini へのプロンプトを入力", "動画の説明を入力", "画像の説明を入力", "一緒に文章を書いたり、コンテンツを作成したりしましょう", "何について学習したいですか？", "調べたい内容を入力",
            // Spanish
            "Ingresa una instrucción para Gemini", "Describe tu video", "Describe tu imagen", "Escribamos o creemos juntos", "¿Qué quieres aprender?", "¿Qué quieres investigar?"
        };

        foreach (var ph in geminiPlaceholders)
        {
            // Any content that opens with a prompt placeholder is treated as an empty box, so the
            // whole context is dropped and the cursor reset to 0, whatever follows the
            // placeholder.
            if (content.StartsWith(ph))
            {
                return ("", 0);
            }
        }

        return (content, cursorPosition);
    }
}
