/* Stand-in for the two Windows kernel32 calls of the plug-in: Linux needs neither. */
int SetDllDirectory(const void *path) { return 1; }
void *LoadLibrary(const void *path) { return 0; }
