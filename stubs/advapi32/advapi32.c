/* Stand-in for advapi32.dll's SetServiceStatus, which Mono lacks. mono-service keeps the
 * service state itself, so the service's report is taken and accepted. Mapped for Mono by the
 * <dllmap> in the service's app config. */
int SetServiceStatus(void *handle, void *status)
{
    (void)handle;
    return status != 0;
}
