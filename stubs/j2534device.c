/* Stand-in for a J2534 pass-thru device together with its driver library: no device can be had
 * here. It exports the calls that J2534DLL and J2534Functions make. A try sets its serial number,
 * name and device type with STUB_J2534_SERIAL, STUB_J2534_NAME and STUB_J2534_TYPE.
 * Activation is the product's licence check, so this device is never activated by the program:
 * its status is 7 and every unlock is refused with 7. Only a test's own call to
 * StubSetActivated marks it activated. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define STATUS_NOERROR 0x00
#define ERR_NULL_PARAMETER 0x04
#define ERR_FAILED 0x07
#define ERR_DEVICE_IN_USE 0x0E
#define ERR_INVALID_DEVICE_ID 0x1A
#define DEVICE_ID 1

static int activated;
static int opened;

static const char *setting(const char *name, const char *fallback)
{
    const char *value = getenv(name);
    return value != NULL && *value != '\0' ? value : fallback;
}

int32_t PassThruOpen(void *name, uint32_t *deviceId)
{
    if (deviceId == NULL)
        return ERR_NULL_PARAMETER;
    if (opened)
        return ERR_DEVICE_IN_USE;
    opened = 1;
    *deviceId = DEVICE_ID;
    return STATUS_NOERROR;
}

int32_t PassThruClose(uint32_t deviceId)
{
    if (!opened || deviceId != DEVICE_ID)
        return ERR_INVALID_DEVICE_ID;
    opened = 0;
    return STATUS_NOERROR;
}

/* The device reports its serial number as the firmware version and its name as the DLL version. */
int32_t PassThruReadVersion(uint32_t deviceId, char *firmwareVersion, char *dllVersion, char *apiVersion)
{
    if (!opened || deviceId != DEVICE_ID)
        return ERR_INVALID_DEVICE_ID;
    if (firmwareVersion == NULL || dllVersion == NULL || apiVersion == NULL)
        return ERR_NULL_PARAMETER;
    snprintf(firmwareVersion, 80, "%s", setting("STUB_J2534_SERIAL", "SA0000012345B"));
    snprintf(dllVersion, 80, "%s", setting("STUB_J2534_NAME", "Stand-in Pass-Thru"));
    snprintf(apiVersion, 80, "04.04");
    return STATUS_NOERROR;
}

/* 0x0001 asks the status: 0 activated, 7 not. Every other code is an unlock, and is refused. */
int32_t PTERASEDEVICE(int32_t code)
{
    return code == 0x0001 && activated ? STATUS_NOERROR : ERR_FAILED;
}

/* Writes the device type into four bytes, low byte first. */
int32_t DTGETDEVICETYPE(uint8_t *buffer)
{
    if (buffer == NULL)
        return ERR_NULL_PARAMETER;
    unsigned long type = strtoul(setting("STUB_J2534_TYPE", "0x0102"), NULL, 0);
    for (int i = 0; i < 4; i++)
        buffer[i] = (uint8_t)(type >> (8 * i));
    return STATUS_NOERROR;
}

int32_t DTWIPEDEVICE(int32_t p1, int32_t p2, const char *code)
{
    return ERR_FAILED;
}

/* For tests only: marks the device activated (1) or not (0). */
void StubSetActivated(int32_t on)
{
    activated = on;
}
