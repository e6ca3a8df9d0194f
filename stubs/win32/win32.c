/* Windows 系统接口的替身：只在非 Windows 上编成 user32.dll 和 shell32.dll，
   只有程序调用的两个入口，回答与 Windows 接受设置时相同。 */
int SetProcessDpiAwarenessContext(void *value) { return 1; }  /* TRUE */
int SetCurrentProcessExplicitAppUserModelID(const void *id) { return 0; }  /* S_OK */
