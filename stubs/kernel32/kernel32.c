/*
 * Stand-in for the four kernel32.dll job-object calls of RasterOcrSession, built by the csproj
 * as libkernel32.so on Linux and reached through the dllmap in App.config. There are no job
 * objects here: a job is a small block that holds its limit information, and the process is not
 * bound to it. RasterOcrSession.Dispose kills the OCR engine itself before it closes the job.
 */
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

typedef struct { unsigned char limits[256]; uint32_t length; } job_t;

/* CharSet.Unicode makes Mono look for the W name first; the name and security are not used. */
void *CreateJobObjectW(void *security, const uint16_t *name)
{
    (void)security; (void)name;
    return calloc(1, sizeof(job_t));
}

int SetInformationJobObject(void *job, int kind, const void *buffer, uint32_t length)
{
    (void)kind;
    if (job == NULL || buffer == NULL || length > sizeof(((job_t *)job)->limits)) return 0;
    memcpy(((job_t *)job)->limits, buffer, length);
    ((job_t *)job)->length = length;
    return 1;
}

int AssignProcessToJobObject(void *job, void *process)
{
    return job != NULL && process != NULL;
}

int CloseHandle(void *handle)
{
    free(handle);
    return handle != NULL;
}
