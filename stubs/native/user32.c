/*
 * Stand-in for Windows' user32.dll, which Mono lacks: built as libuser32.so beside the editor, it
 * holds only GetForegroundWindow, which reports no foreground window (0), so XGrayOutableForm.Current
 * takes the last loaded form.
 */
int GetForegroundWindow(void)
{
	return 0;
}
