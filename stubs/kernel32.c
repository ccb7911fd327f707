/*
 * Stand-in for kernel32.dll under Mono on Linux: only the calls the program makes.
 * GetProcessHeap gives a handle that is never used for anything but passing on, HeapFree frees
 * what the iphlpapi stand-in allocates with malloc, and SetProcessWorkingSetSize has nothing to
 * trim here.
 */
#include <stdlib.h>

void *GetProcessHeap(void)
{
	return (void *)1;
}

int HeapFree(void *heap, unsigned int flags, void *block)
{
	free(block);
	return 1;
}

int SetProcessWorkingSetSize(void *process, long minimum, long maximum)
{
	return 1;
}
