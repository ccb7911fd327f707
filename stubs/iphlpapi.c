/*
 * Stand-in for iphlpapi.dll under Mono on Linux: AllocateAndGetTcpExTableFromStack builds the
 * extended TCP table from /proc/net/tcp. The table is a DWORD count followed by rows of six
 * DWORDs (state, local address, local port, remote address, remote port, process id), allocated
 * with malloc so that the kernel32 stand-in's HeapFree frees it.
 */
#include <arpa/inet.h>
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

/* Linux TCP states (1 ESTABLISHED .. 11 CLOSING) as the numbers of TcpState. */
static const uint32_t states[] = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9 };

/* Fills the process id of each row by finding its socket inode among the links in /proc/PID/fd. */
static void find_owners(uint32_t *rows, unsigned long *inodes, size_t count)
{
	DIR *proc = opendir("/proc");
	struct dirent *p;
	if (!proc)
		return;
	while ((p = readdir(proc)) != NULL) {
		char path[600], link[64];
		DIR *fds;
		struct dirent *f;
		uint32_t pid = (uint32_t)strtoul(p->d_name, NULL, 10);
		if (pid == 0)
			continue;
		snprintf(path, sizeof path, "/proc/%s/fd", p->d_name);
		if (!(fds = opendir(path)))
			continue;
		while ((f = readdir(fds)) != NULL) {
			unsigned long inode;
			ssize_t n;
			snprintf(path, sizeof path, "/proc/%s/fd/%s", p->d_name, f->d_name);
			n = readlink(path, link, sizeof link - 1);
			if (n <= 0)
				continue;
			link[n] = 0;
			if (sscanf(link, "socket:[%lu]", &inode) != 1)
				continue;
			for (size_t i = 0; i < count; i++)
				if (inodes[i] == inode)
					rows[i * 6 + 5] = pid;
		}
		closedir(fds);
	}
	closedir(proc);
}

int AllocateAndGetTcpExTableFromStack(void **table, int order, void *heap, int flags, int family)
{
	FILE *file = fopen("/proc/net/tcp", "r");
	char line[512];
	size_t count = 0, capacity = 64;
	uint32_t *rows = malloc(capacity * 6 * sizeof(uint32_t));
	unsigned long *inodes = malloc(capacity * sizeof(unsigned long));
	uint32_t *result;

	while (file && fgets(line, sizeof line, file)) {
		unsigned int la, lp, ra, rp, st;
		unsigned long inode;
		uint32_t *row;
		if (sscanf(line, " %*d: %x:%x %x:%x %x %*x:%*x %*x:%*x %*x %*u %*u %lu",
		           &la, &lp, &ra, &rp, &st, &inode) != 6)
			continue;
		if (count == capacity) {
			capacity *= 2;
			rows = realloc(rows, capacity * 6 * sizeof(uint32_t));
			inodes = realloc(inodes, capacity * sizeof(unsigned long));
		}
		row = rows + count * 6;
		row[0] = st < sizeof states / sizeof states[0] ? states[st] : 0;
		row[1] = la;
		row[2] = htons((uint16_t)lp);
		row[3] = ra;
		row[4] = htons((uint16_t)rp);
		row[5] = 0;
		inodes[count++] = inode;
	}
	if (file)
		fclose(file);
	find_owners(rows, inodes, count);

	result = malloc(sizeof(uint32_t) * (1 + count * 6));
	result[0] = (uint32_t)count;
	memcpy(result + 1, rows, count * 6 * sizeof(uint32_t));
	free(rows);
	free(inodes);
	*table = result;
	return 0;
}
