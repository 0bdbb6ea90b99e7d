/*
 * Stand-in for Windows UI Automation's client classes (CUIAutomation and CUIAutomation8 in
 * UIAutomationCore.dll), which Wine 8 does not register. Without them `new UIA3Automation()`
 * throws REGDB_E_CLASSNOTREG and the bridge's Coordinator cannot be built.
 *
 * The object answers IUnknown, IUIAutomation and IUIAutomation2..6 (plus IAgileObject and IMarshal,
 * see Automation), and every IUIAutomation method returns E_NOTIMPL, so creating the automation
 * object succeeds and each UI Automation read fails into the bridge's own error handling. Nothing
 * here answers with data.
 *
 * Built by stubs/wine-run with x86_64-w64-mingw32-gcc and registered with regsvr32.
 */
#define COBJMACROS
#include <windows.h>
#include <objbase.h>
#include <olectl.h>

static const CLSID CLSID_CUIAutomation =
    { 0xff48dba4, 0x60ef, 0x4201, { 0xaa, 0x87, 0x54, 0x10, 0x3e, 0xef, 0x59, 0x4e } };
static const CLSID CLSID_CUIAutomation8 =
    { 0xe22ad333, 0xb25f, 0x460c, { 0x83, 0xd0, 0x05, 0x81, 0x10, 0x73, 0x95, 0xc9 } };

/* IUIAutomation and its successors; each extends the one before, so one vtable serves all. */
static const IID automation_iids[] = {
    { 0x30cbe57d, 0xd9d0, 0x452a, { 0xab, 0x13, 0x7a, 0xc5, 0xac, 0x48, 0x25, 0xee } },
    { 0x34723aff, 0x0c9d, 0x49d0, { 0x98, 0x96, 0x7a, 0xb5, 0x2d, 0xf8, 0xcd, 0x8a } },
    { 0x73d768da, 0x9b51, 0x4b89, { 0x93, 0x6e, 0xc2, 0x09, 0x29, 0x09, 0x73, 0xe7 } },
    { 0x1189c02a, 0x05f8, 0x4319, { 0x8e, 0x21, 0xe8, 0x17, 0xe3, 0xdb, 0x28, 0x60 } },
    { 0x25f700c8, 0xd816, 0x4057, { 0xa9, 0xdc, 0x3c, 0xbd, 0xee, 0x77, 0xe2, 0x56 } },
    { 0xaae072da, 0x29e3, 0x413d, { 0x87, 0xa7, 0x19, 0x2d, 0xbf, 0x81, 0xed, 0x10 } },
};

/* IUIAutomation6 has 76 methods after IUnknown's three (55 in IUIAutomation, 6+2+2+2+9 added). */
#define AUTOMATION_METHOD_COUNT 76

static HMODULE module;
static LONG live_objects;

typedef struct
{
    const void *const *vtbl;
    LONG refs;
    /* Registered as ThreadingModel Both like the real classes, the object is agile: it aggregates
     * the free-threaded marshaler and answers IAgileObject, so .NET calls it directly from any
     * thread instead of marshalling each call to the creating apartment and waiting on its
     * thread. */
    IUnknown *marshaler;
} Automation;

/* On x64 the caller cleans the stack, so one body serves every method whatever its arguments. */
static HRESULT STDMETHODCALLTYPE automation_not_implemented(void *self)
{
    (void)self;
    return E_NOTIMPL;
}

static HRESULT STDMETHODCALLTYPE automation_query_interface(Automation *self, REFIID riid, void **out)
{
    size_t i;

    *out = NULL;
    if (IsEqualIID(riid, &IID_IUnknown) || IsEqualIID(riid, &IID_IAgileObject))
    {
        *out = self;
    }
    for (i = 0; i < sizeof(automation_iids) / sizeof(automation_iids[0]); i++)
    {
        if (IsEqualIID(riid, &automation_iids[i]))
        {
            *out = self;
        }
    }
    if (*out == NULL)
    {
        return IsEqualIID(riid, &IID_IMarshal)
            ? IUnknown_QueryInterface(self->marshaler, riid, out)
            : E_NOINTERFACE;
    }
    InterlockedIncrement(&self->refs);
    return S_OK;
}

static ULONG STDMETHODCALLTYPE automation_add_ref(Automation *self)
{
    return InterlockedIncrement(&self->refs);
}

static ULONG STDMETHODCALLTYPE automation_release(Automation *self)
{
    ULONG refs = InterlockedDecrement(&self->refs);
    if (refs == 0)
    {
        IUnknown_Release(self->marshaler);
        HeapFree(GetProcessHeap(), 0, self);
        InterlockedDecrement(&live_objects);
    }
    return refs;
}

static const void *const automation_vtbl[3 + AUTOMATION_METHOD_COUNT] = {
    automation_query_interface,
    automation_add_ref,
    automation_release,
    [3 ... 2 + AUTOMATION_METHOD_COUNT] = automation_not_implemented,
};

static HRESULT create_automation(REFIID riid, void **out)
{
    Automation *automation;
    HRESULT hr;

    automation = HeapAlloc(GetProcessHeap(), 0, sizeof(*automation));
    if (automation == NULL)
    {
        return E_OUTOFMEMORY;
    }
    automation->vtbl = automation_vtbl;
    automation->refs = 1;
    hr = CoCreateFreeThreadedMarshaler((IUnknown *)automation, &automation->marshaler);
    if (FAILED(hr))
    {
        HeapFree(GetProcessHeap(), 0, automation);
        return hr;
    }
    InterlockedIncrement(&live_objects);
    hr = automation_query_interface(automation, riid, out);
    automation_release(automation);
    return hr;
}

static HRESULT STDMETHODCALLTYPE factory_query_interface(IClassFactory *self, REFIID riid, void **out)
{
    if (IsEqualIID(riid, &IID_IUnknown) || IsEqualIID(riid, &IID_IClassFactory))
    {
        *out = self;
        return S_OK;
    }
    *out = NULL;
    return E_NOINTERFACE;
}

/* The factory is static, so its counts only keep the DLL loaded. */
static ULONG STDMETHODCALLTYPE factory_add_ref(IClassFactory *self)
{
    (void)self;
    return 2;
}

static ULONG STDMETHODCALLTYPE factory_release(IClassFactory *self)
{
    (void)self;
    return 1;
}

static HRESULT STDMETHODCALLTYPE factory_create_instance(IClassFactory *self, IUnknown *outer, REFIID riid, void **out)
{
    (void)self;
    *out = NULL;
    return outer != NULL ? CLASS_E_NOAGGREGATION : create_automation(riid, out);
}

static HRESULT STDMETHODCALLTYPE factory_lock_server(IClassFactory *self, BOOL lock)
{
    (void)self;
    if (lock)
    {
        InterlockedIncrement(&live_objects);
    }
    else
    {
        InterlockedDecrement(&live_objects);
    }
    return S_OK;
}

static IClassFactoryVtbl factory_vtbl = {
    factory_query_interface, factory_add_ref, factory_release,
    factory_create_instance, factory_lock_server,
};
static IClassFactory factory = { &factory_vtbl };

BOOL WINAPI DllMain(HINSTANCE instance, DWORD reason, void *reserved)
{
    (void)reserved;
    if (reason == DLL_PROCESS_ATTACH)
    {
        module = instance;
        DisableThreadLibraryCalls(instance);
    }
    return TRUE;
}

HRESULT WINAPI DllGetClassObject(REFCLSID clsid, REFIID riid, void **out)
{
    if (!IsEqualCLSID(clsid, &CLSID_CUIAutomation) && !IsEqualCLSID(clsid, &CLSID_CUIAutomation8))
    {
        *out = NULL;
        return CLASS_E_CLASSNOTAVAILABLE;
    }
    return factory_query_interface(&factory, riid, out);
}

HRESULT WINAPI DllCanUnloadNow(void)
{
    return live_objects == 0 ? S_OK : S_FALSE;
}

static const WCHAR *const class_keys[] = {
    L"CLSID\\{ff48dba4-60ef-4201-aa87-54103eef594e}",
    L"CLSID\\{e22ad333-b25f-460c-83d0-0581107395c9}",
};

HRESULT WINAPI DllRegisterServer(void)
{
    WCHAR path[MAX_PATH], key_name[128];
    HKEY key;
    size_t i;

    if (GetModuleFileNameW(module, path, MAX_PATH) == 0)
    {
        return SELFREG_E_CLASS;
    }
    for (i = 0; i < sizeof(class_keys) / sizeof(class_keys[0]); i++)
    {
        wsprintfW(key_name, L"%s\\InprocServer32", class_keys[i]);
        if (RegCreateKeyExW(HKEY_CLASSES_ROOT, key_name, 0, NULL, 0, KEY_WRITE, NULL, &key, NULL) != ERROR_SUCCESS)
        {
            return SELFREG_E_CLASS;
        }
        RegSetValueExW(key, NULL, 0, REG_SZ, (const BYTE *)path, (lstrlenW(path) + 1) * sizeof(WCHAR));
        RegSetValueExW(key, L"ThreadingModel", 0, REG_SZ, (const BYTE *)L"Both", sizeof(L"Both"));
        RegCloseKey(key);
    }
    return S_OK;
}

HRESULT WINAPI DllUnregisterServer(void)
{
    size_t i;

    for (i = 0; i < sizeof(class_keys) / sizeof(class_keys[0]); i++)
    {
        RegDeleteTreeW(HKEY_CLASSES_ROOT, class_keys[i]);
    }
    return S_OK;
}
