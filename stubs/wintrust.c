/* Stand-in for Windows' wintrust.dll, for the tests under Mono on Linux: the test build compiles it
 * with gcc into libwintrust.so beside Суфлёр.exe. No file here carries the publisher's signature,
 * so WinVerifyTrust refuses every file, as Windows does for an unsigned one. */
#define TRUST_E_NOSIGNATURE ((int)0x800B0100)

int WinVerifyTrust(void *window, void *action, void *data)
{
    (void)window;
    (void)action;
    (void)data;
    return TRUST_E_NOSIGNATURE;
}
