/* Stand-in for Windows' user32.dll: the two window functions the server imports (SidexisXG,
 * Sidexis4). There is no Windows desktop here: the desktop window is the handle 1, and bringing
 * a window to the foreground succeeds for every handle but none (0). The server's build compiles
 * it to libuser32.so beside the exe, where Mono looks for user32.dll first. */
int GetDesktopWindow(void) { return 1; }

int SetForegroundWindow(int hwnd) { return hwnd != 0; }
