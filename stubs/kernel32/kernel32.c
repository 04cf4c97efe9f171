/*
 * Stand-in for the four kernel32.dll job-object calls of RasterOcrSession, built by the csproj
 * as libkernel32.so on Linux and reached through the dllmap in App.config. There are no job
 * objects here: a job is a token that the calls accept, and the process is not bound to it.
 * RasterOcrSession.Dispose kills the OCR engine itself before it closes the job.
 */
#include <stdlib.h>
#include <stdint.h>

/* CharSet.Unicode makes Mono look for the W name first; the name and security are not used. */
void *CreateJobObjectW(void *security, const uint16_t *name)
{
    (void)security; (void)name;
    return malloc(1);
}

int SetInformationJobObject(void *job, int kind, const void *buffer, uint32_t length)
{
    (void)kind; (void)length;
    return job != NULL && buffer != NULL;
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
