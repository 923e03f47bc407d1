/*
 * Stand-in for BravaTec's native projection bridge, CBProjectionBridge.dll. gcc builds it into a
 * shared library of that name, which Mono loads beside BravaTec.dll. It forwards the two calls
 * BravaTec makes to the hidden-line engine that registers itself when AutoCAD loads
 * AsdkHlrApi24.dbx (the engine's managed stand-in is in stubs/AutoCAD). As on Windows, every copy
 * of the bridge in the process reaches that one engine: the registration is kept in the process
 * environment too, and a copy that was not registered reads it there. It also serves the one
 * kernel32 function BravaTec imports, LoadLibraryExW: BravaTec.dll.config maps kernel32.dll here.
 */
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

typedef int (*project_fn)(void **ids, int count, void *target_id, double *target, double *direction, int show_hidden,
                          int tangents, short foreground_color, short hidden_color, void *foreground_type,
                          void *hidden_type, int *visible, int *hidden, uint16_t *error, int capacity);
typedef int (*source_fn)(void *result, void **layer, void **block);

static project_fn engine_project;
static source_fn engine_source;

void CbProjectionRegister(project_fn project, source_fn source)
{
    engine_project = project;
    engine_source = source;
    char kept[80];
    snprintf(kept, sizeof kept, "%ld %p %p", (long)getpid(), (void *)project, (void *)source);
    setenv("CB_PROJECTION_ENGINE", kept, 1);
}

/* The engine this copy was given, or else the one registered with another copy in this process. */
static int engine_loaded(void)
{
    const char *kept;
    long process;
    void *project, *source;
    if (engine_project == NULL && (kept = getenv("CB_PROJECTION_ENGINE")) != NULL && sscanf(kept, "%ld %p %p", &process, &project, &source) == 3
        && process == (long)getpid()) {
        engine_project = (project_fn)project;
        engine_source = (source_fn)source;
    }
    return engine_project != NULL;
}

int CbProjectionProject(void **ids, int count, void *target_id, double *target, double *direction, int show_hidden,
                        int tangents, short foreground_color, short hidden_color, void *foreground_type,
                        void *hidden_type, int *visible, int *hidden, uint16_t *error, int capacity)
{
    static const char missing[] = "The hidden-line engine is not loaded.";
    *visible = *hidden = 0;
    if (!engine_loaded()) {
        int i = 0;
        for (; i + 1 < capacity && missing[i]; i++) error[i] = (uint16_t)missing[i];
        if (capacity > 0) error[i] = 0;
        return 2;
    }
    return engine_project(ids, count, target_id, target, direction, show_hidden, tangents, foreground_color,
                          hidden_color, foreground_type, hidden_type, visible, hidden, error, capacity);
}

int CbProjectionSource(void *result, void **layer, void **block)
{
    *layer = *block = NULL;
    return !engine_loaded() ? 0 : engine_source(result, layer, block);
}

/* The path arrives in UTF-16; paths here are taken to be ASCII or Latin-1, one byte a character. */
void *LoadLibraryExW(const uint16_t *path, void *file, uint32_t flags)
{
    size_t length = 0;
    while (path[length]) length++;
    char *narrow = malloc(length + 1);
    if (narrow == NULL) return NULL;
    for (size_t i = 0; i <= length; i++) narrow[i] = path[i] < 256 ? (char)path[i] : '?';
    void *handle = dlopen(narrow, RTLD_NOW);
    free(narrow);
    return handle;
}
