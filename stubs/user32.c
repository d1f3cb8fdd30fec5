/*
 * Stand-in for the Windows caret API of user32.dll (CreateCaret, DestroyCaret, SetCaretPos,
 * ShowCaret, HideCaret) that ipBox and ValueBox call. Mono has no user32; it loads this as
 * libuser32.so from beside the assembly. No caret is drawn; every call reports success.
 *
 * gcc -shared -fPIC -o libuser32.so user32.c
 */

int CreateCaret(void *hwnd, void *hbm, int cx, int cy) { return 1; }
int DestroyCaret(void) { return 1; }
int SetCaretPos(int x, int y) { return 1; }
int ShowCaret(void *hwnd) { return 1; }
int HideCaret(void *hwnd) { return 1; }
