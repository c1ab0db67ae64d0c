/*
 * Stand-in for the phone's coredll.dll: the power, folder, disk and battery functions the
 * program calls, done with this machine's own means. The phone's power manager is not rebuilt:
 * power requirements are handed out and released, and nothing else changes.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include <glob.h>
#include <sys/stat.h>
#include <sys/statvfs.h>

static uint32_t lastPowerHandle = 0;

uint32_t SetPowerRequirement(const char *device, int state, uint32_t flags, const char *systemState, void *stateFlags)
{
	return ++lastPowerHandle;
}

uint32_t ReleasePowerRequirement(uint32_t handle)
{
	return (handle != 0 && handle <= lastPowerHandle) ? 0 : 87; /* ERROR_INVALID_PARAMETER */
}

int PowerPolicyNotify(uint32_t message, uint32_t data)
{
	return 1;
}

/* The phone's special folders, as folders under PHONE_ROOT (default: $HOME/phone). */
int SHGetSpecialFolderPath(void *owner, char *path, int folder, int create)
{
	const char *name;
	const char *root = getenv("PHONE_ROOT");
	char base[1024];
	switch (folder) {
	case 5: name = "My Documents"; break;
	case 39: name = "My Documents/My Pictures"; break;
	case 13: name = "My Documents/My Music"; break;
	case 14: name = "My Documents/My Videos"; break;
	default: return 0;
	}
	if (root == NULL) {
		snprintf(base, sizeof base, "%s/phone", getenv("HOME") ? getenv("HOME") : "/tmp");
		root = base;
	}
	snprintf(path, 256, "%s/%s", root, name);
	mkdir(root, 0755);
	if (folder != 5) {
		snprintf(base, sizeof base, "%s/My Documents", root);
		mkdir(base, 0755);
	}
	mkdir(path, 0755);
	return 1;
}

int GetDiskFreeSpaceEx(const char *dir, int64_t *freeToCaller, int64_t *total, int64_t *totalFree)
{
	char path[1024];
	struct statvfs st;
	size_t i;
	snprintf(path, sizeof path, "%s", dir);
	for (i = 0; path[i]; i++)
		if (path[i] == '\\') path[i] = '/';
	if (path[0] == 0) strcpy(path, "/");
	if (statvfs(path, &st) != 0) return 0;
	*freeToCaller = (int64_t)st.f_bavail * st.f_frsize;
	*total = (int64_t)st.f_blocks * st.f_frsize;
	*totalFree = (int64_t)st.f_bfree * st.f_frsize;
	return 1;
}

typedef struct {
	uint8_t ACLineStatus, BatteryFlag, BatteryLifePercent, Reserved1;
	uint32_t BatteryLifeTime, BatteryFullLifeTime;
	uint8_t Reserved2, BackupBatteryFlag, BackupBatteryLifePercent, Reserved3;
	uint32_t BackupBatteryLifeTime, BackupBatteryFullLifeTime, BatteryVoltage, BatteryCurrent,
		BatteryAverageCurrent, BatteryAverageInterval, BatterymAHourConsumed, BatteryTemperature,
		BackupBatteryVoltage;
	uint8_t BatteryChemistry;
} SYSTEM_POWER_STATUS_EX2;

/* This machine's battery level where it has one; else a mains-powered phone at 100 %. */
uint32_t GetSystemPowerStatusEx2(SYSTEM_POWER_STATUS_EX2 *status, uint32_t len, int update)
{
	glob_t g;
	int level = 100;
	if (len < sizeof *status) return 0;
	memset(status, 0, sizeof *status);
	status->ACLineStatus = 1;
	if (glob("/sys/class/power_supply/BAT*/capacity", 0, NULL, &g) == 0) {
		FILE *f = fopen(g.gl_pathv[0], "r");
		if (f != NULL) {
			if (fscanf(f, "%d", &level) == 1) status->ACLineStatus = 0;
			fclose(f);
		}
		globfree(&g);
	}
	status->BatteryLifePercent = (uint8_t)level;
	status->BatteryLifeTime = status->BatteryFullLifeTime = 0xFFFFFFFF;
	return sizeof *status;
}
