/* Stand-in for Windows' kernel32 CreateFile under Mono, for the cash drawer (AbrirCajonMonedero).
 * There is no Windows printer share here: the share \\<machine>\<printer> is the file <printer>
 * in the folder that CAJON_DIR names (TMPDIR, else /tmp, when unset), where the drawer's bytes can be read.
 * Loaded with LD_PRELOAD, since Mono looks up kernel32.dll's entry points in its own process.
 * The handle comes from mscorlib's System.IO.MonoIO.Open, the only kind that Mono's FileStream takes.
 * Build: gcc -shared -fPIC -o libkernel32.so kernel32.c */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

void *mono_domain_get(void);
void *mono_get_corlib(void);
void *mono_class_from_name(void *image, const char *name_space, const char *name);
void *mono_method_desc_new(const char *name, int include_namespace);
void *mono_method_desc_search_in_class(void *desc, void *klass);
void mono_method_desc_free(void *desc);
void *mono_string_new(void *domain, const char *text);
void *mono_runtime_invoke(void *method, void *obj, void **params, void **exc);
void *mono_object_unbox(void *obj);

intptr_t CreateFile(const char *lpFileName, uint32_t dwDesiredAccess, uint32_t dwShareMode, void *lpSecurityAttributes,
                    uint32_t dwCreationDisposition, uint32_t dwFlagsAndAttributes, void *hTemplateFile)
{
    const char *carpeta = getenv("CAJON_DIR");
    if (carpeta == NULL) carpeta = getenv("TMPDIR");
    if (carpeta == NULL) carpeta = "/tmp";
    const char *impresora = strrchr(lpFileName, '\\');
    impresora = impresora ? impresora + 1 : lpFileName;
    char ruta[4096];
    snprintf(ruta, sizeof ruta, "%s/%s", carpeta, impresora);

    /* Win32 creation dispositions have the numbers of System.IO.FileMode; access is GENERIC_* or FILE_*_DATA. */
    int32_t modo = (int32_t)dwCreationDisposition;
    int32_t acceso = ((dwDesiredAccess & 0x80000001u) ? 1 : 0) | ((dwDesiredAccess & 0x40000002u) ? 2 : 0);
    int32_t compartir = (int32_t)(dwShareMode & 7), opciones = 0, error = 0;

    void *clase = mono_class_from_name(mono_get_corlib(), "System.IO", "MonoIO");
    void *desc = mono_method_desc_new(":Open(string,System.IO.FileMode,System.IO.FileAccess,System.IO.FileShare,"
                                      "System.IO.FileOptions,System.IO.MonoIOError&)", 1);
    void *metodo = mono_method_desc_search_in_class(desc, clase);
    mono_method_desc_free(desc);
    if (metodo == NULL) return -1;
    void *parametros[] = { mono_string_new(mono_domain_get(), ruta), &modo, &acceso, &compartir, &opciones, &error };
    void *excepcion = NULL;
    void *handle = mono_runtime_invoke(metodo, NULL, parametros, &excepcion);
    if (excepcion != NULL || handle == NULL) return -1;
    return *(intptr_t *)mono_object_unbox(handle);
}
