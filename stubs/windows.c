/*
 * Stand-in for the parts of Windows itself that TaskRunner calls through P/Invoke: on Linux
 * there is no kernel32.dll or shell32.dll, so TaskRunner.exe.config maps those names to this
 * library. Only the functions the program calls are here, each answering for this machine.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

#define PROCESSOR_ARCHITECTURE_INTEL 0
#define PROCESSOR_ARCHITECTURE_AMD64 9
#define CSIDL_COMMON_PROGRAMS 0x17
#define CSIDL_COMMON_DESKTOPDIRECTORY 0x19
#define MAX_PATH 260

typedef struct {
	uint16_t processorArchitecture;
	uint16_t reserved;
	uint32_t pageSize;
	void *minimumApplicationAddress;
	void *maximumApplicationAddress;
	uintptr_t activeProcessorMask;
	uint32_t numberOfProcessors;
	uint32_t processorType;
	uint32_t allocationGranularity;
	uint16_t processorLevel;
	uint16_t processorRevision;
} SYSTEM_INFO;

/* The architecture is the width of this process, as Windows reports it to a native process. */
void GetNativeSystemInfo(SYSTEM_INFO *info)
{
	memset(info, 0, sizeof *info);
	info->processorArchitecture = sizeof(void *) == 8 ? PROCESSOR_ARCHITECTURE_AMD64 : PROCESSOR_ARCHITECTURE_INTEL;
	info->pageSize = (uint32_t) sysconf(_SC_PAGESIZE);
	info->allocationGranularity = info->pageSize;
	info->numberOfProcessors = (uint32_t) sysconf(_SC_NPROCESSORS_ONLN);
}

void GetSystemInfo(SYSTEM_INFO *info)
{
	GetNativeSystemInfo(info);
}

/* All users' programs menu and desktop: the system-wide menu entries and the desktop that each
 * new user starts from. Other folders are unknown here and give FALSE. */
int SHGetSpecialFolderPath(void *owner, char *path, int folder, int create)
{
	const char *found = folder == CSIDL_COMMON_PROGRAMS ? "/usr/share/applications"
		: folder == CSIDL_COMMON_DESKTOPDIRECTORY ? "/etc/skel/Desktop" : NULL;
	snprintf(path, MAX_PATH, "%s", found ? found : "");
	return found != NULL;
}
