/*
 * Stand-in for the Windows Service Control Manager's advapi32 calls that the service's
 * ProjectInstaller makes. Built with gcc into libadvapi32.so, which Mono loads for "advapi32.dll".
 * It hands out handles, remembers the service name of each OpenServiceA handle, and prints what
 * ChangeServiceConfigA is asked for, so that a run shows what the installer did.
 */
#include <stdio.h>
#include <string.h>

#define MAX_HANDLES 64

static int next_handle = 1;
static char service_names[MAX_HANDLES][256];

static int new_handle(void)
{
    return next_handle < MAX_HANDLES ? next_handle++ : 0;
}

int OpenSCManagerA(const char *machine_name, const char *database_name, unsigned int desired_access)
{
    return new_handle();
}

int LockServiceDatabase(int sc_manager)
{
    return sc_manager > 0 ? new_handle() : 0;
}

int OpenServiceA(int sc_manager, const char *service_name, unsigned int desired_access)
{
    int handle = sc_manager > 0 && service_name != NULL ? new_handle() : 0;
    if (handle > 0) {
        strncpy(service_names[handle], service_name, sizeof service_names[handle] - 1);
    }
    return handle;
}

int ChangeServiceConfigA(int service, unsigned int service_type, int start_type, int error_control,
                         const char *binary_path_name, const char *load_order_group, int tag_id,
                         const char *dependencies, const char *service_start_name,
                         const char *password, const char *display_name)
{
    if (service <= 0 || service >= MAX_HANDLES || service_names[service][0] == '\0') {
        return 0;
    }
    printf("ChangeServiceConfigA: %s, service type 0x%x\n", service_names[service], service_type);
    fflush(stdout);
    return 1;
}

int UnlockServiceDatabase(int lock)
{
    return lock > 0;
}

int CloseServiceHandle(int handle)
{
    return handle > 0;
}
