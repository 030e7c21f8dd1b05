/*
 * Stand-in for kernel32's CreateHardLink, which Linux lacks: BamlsPatcherTask2 calls it in CI
 * builds. It makes the link with link(2), reading backslashes in the Windows paths it is given as
 * separators, and returns nonzero on success, as CreateHardLink does.
 */
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

static char *unix_path(const char *path) {
    char *result = strdup(path), *c;
    for(c = result; *c; c++)
        if(*c == '\\')
            *c = '/';
    return result;
}

int CreateHardLink(const char *newName, const char *existingName, void *securityAttributes) {
    char *target = unix_path(newName), *source = unix_path(existingName);
    int result = link(source, target) == 0;
    free(target);
    free(source);
    return result;
}
