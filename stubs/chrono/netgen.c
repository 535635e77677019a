/*
 * GalveRix Netgen stand-in: libNetgenAdapter.so with the exports NetgenNative binds.
 *
 * It is NOT a mesher. Netgen's adapter is not in the repository, so every run answers
 * {"ok":true,"message","version","meshes":[...]} with one placeholder mesh per input body
 * ("bodies", else the whole input as one body): the box between the body's "min" and "max"
 * points (a unit cube when absent), as 8 nodes, 5 tetrahedra and 12 surface triangles.
 * Output strings are malloc'd UTF-8 JSON released with fea_netgen_free; 0 is returned on success.
 */
#include <stdint.h>
#include <stdlib.h>
#include <cjson/cJSON.h>

#define EXPORT __attribute__((visibility("default")))
#define VERSION "GalveRix Netgen stand-in 1.0 (no meshing: placeholder boxes)"

typedef void (*progress_fn)(double fraction, const char *stage, intptr_t user);

EXPORT const char *fea_netgen_version(void) { return VERSION; }
EXPORT void fea_netgen_free(void *p) { free(p); }

static double coord(const cJSON *body, const char *key, int k, double fallback)
{
    const cJSON *v = cJSON_GetArrayItem(cJSON_GetObjectItemCaseSensitive(body, key), k);
    return cJSON_IsNumber(v) ? v->valuedouble : fallback;
}

static cJSON *box_mesh(const cJSON *body, int index)
{
    static const int tets[5][4] = {{0, 1, 3, 4}, {1, 2, 3, 6}, {1, 4, 5, 6}, {3, 4, 6, 7}, {1, 3, 4, 6}};
    static const int tris[12][3] = {{0, 2, 1}, {0, 3, 2}, {4, 5, 6}, {4, 6, 7}, {0, 1, 5}, {0, 5, 4},
                                    {1, 2, 6}, {1, 6, 5}, {2, 3, 7}, {2, 7, 6}, {3, 0, 4}, {3, 4, 7}};
    cJSON *mesh = cJSON_CreateObject(), *nodes = cJSON_AddArrayToObject(mesh, "nodes");
    cJSON *tetras = cJSON_AddArrayToObject(mesh, "tetras"), *triangles = cJSON_AddArrayToObject(mesh, "triangles");
    const cJSON *id = cJSON_GetObjectItemCaseSensitive(body, "id"), *name = cJSON_GetObjectItemCaseSensitive(body, "name");
    double lo[3], hi[3];
    for (int k = 0; k < 3; k++) { lo[k] = coord(body, "min", k, 0); hi[k] = coord(body, "max", k, 1); }
    if (id) cJSON_AddItemToObject(mesh, "id", cJSON_Duplicate(id, 1));
    else cJSON_AddNumberToObject(mesh, "id", index + 1);
    cJSON_AddStringToObject(mesh, "name", cJSON_IsString(name) ? name->valuestring : "Body");
    for (int c = 0; c < 8; c++) {  /* corners 0-3 at the bottom, 4-7 above them */
        int x = (c == 1 || c == 2 || c == 5 || c == 6), y = (c == 2 || c == 3 || c == 6 || c == 7);
        double p[3] = {x ? hi[0] : lo[0], y ? hi[1] : lo[1], c >= 4 ? hi[2] : lo[2]};
        cJSON_AddItemToArray(nodes, cJSON_CreateDoubleArray(p, 3));
    }
    for (int t = 0; t < 5; t++) cJSON_AddItemToArray(tetras, cJSON_CreateIntArray(tets[t], 4));
    for (int t = 0; t < 12; t++) cJSON_AddItemToArray(triangles, cJSON_CreateIntArray(tris[t], 3));
    return mesh;
}

EXPORT int fea_netgen_run(const char *text, progress_fn cb, intptr_t user, char **out)
{
    if (cb) cb(0.0, "Netgen stand-in · reading the bodies", user);
    cJSON *in = cJSON_Parse(text ? text : ""), *root = cJSON_CreateObject();
    if (!cJSON_IsObject(in)) {
        cJSON_AddBoolToObject(root, "ok", 0);
        cJSON_AddStringToObject(root, "message", "The Netgen input is not a JSON object.");
        cJSON_AddStringToObject(root, "version", VERSION);
        cJSON_Delete(in);
        *out = cJSON_PrintUnformatted(root);
        cJSON_Delete(root);
        return *out ? 1 : 2;
    }
    const cJSON *bodies = cJSON_GetObjectItemCaseSensitive(in, "bodies"), *b;
    cJSON *meshes = cJSON_CreateArray();
    int i = 0;
    if (!cJSON_IsArray(bodies)) bodies = NULL;
    cJSON_ArrayForEach(b, bodies) cJSON_AddItemToArray(meshes, box_mesh(b, i++));
    if (i == 0) cJSON_AddItemToArray(meshes, box_mesh(in, i++));
    if (cb) cb(0.5, "Netgen stand-in · writing the meshes", user);
    cJSON_AddBoolToObject(root, "ok", 1);
    cJSON_AddStringToObject(root, "message", VERSION ": placeholder meshes (no meshing).");
    cJSON_AddStringToObject(root, "version", VERSION);
    cJSON_AddItemToObject(root, "meshes", meshes);
    cJSON *stats = cJSON_AddObjectToObject(root, "stats");
    cJSON_AddNumberToObject(stats, "meshes", i);
    cJSON_AddNumberToObject(stats, "nodes", 8 * i);
    cJSON_AddNumberToObject(stats, "tetras", 5 * i);
    cJSON_Delete(in);
    if (cb) cb(1.0, "Netgen stand-in · done", user);
    *out = cJSON_PrintUnformatted(root);
    cJSON_Delete(root);
    return *out ? 0 : 2;
}
