/*
 * Stand-in for kernel32.dll under Mono on Linux: only the calls the program makes.
 * GetProcessHeap gives a handle that is never used for anything but passing on, and
 * SetProcessWorkingSetSize has nothing to trim here.
 */

void *GetProcessHeap(void)
{
	return (void *)1;
}

int SetProcessWorkingSetSize(void *process, long minimum, long maximum)
{
	return 1;
}
