/*
 * GalveRix Chrono stand-in: libChronoAdapter.so with the fea_* exports that ChronoNative binds.
 *
 * It is NOT a solver. The real ChronoAdapter (Project Chrono, MFEM, CBFEM, bemio) is not in the
 * repository and cannot be built here, so this library answers every run with a result of the
 * shape its C# caller reads, worked out from the input alone: the DOF count, one frame per step
 * for the input's nodes, and the framePushover, frameTimeHistory, frameCollapse, offshore and
 * cbfem blocks. The numbers in them are placeholders (nodal loads over a nominal stiffness, a
 * bilinear push curve, frequencies k times that of the nominal stiffness on the model's mass): never read them as results of an analysis.
 *
 * Conventions (as ChronoNative expects): UTF-8 JSON in; a malloc'd UTF-8 JSON string out through
 * the out pointer, released with fea_free; 0 returned on success; progress through
 * cb(fraction, stage, user) when cb is not null; fea_cancel sets one global flag that makes the
 * current or next run answer {"ok":false,"cancelled":true} and is cleared by that answer.
 */
#include <stdatomic.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <math.h>
#include <time.h>
#include <cjson/cJSON.h>

#define EXPORT __attribute__((visibility("default")))
#define VERSION "GalveRix Chrono stand-in 1.0 (no solve: placeholder results)"
#define NOTE "The Chrono stand-in does no solve: the results are placeholders worked out from the input."
#define K_NOMINAL 1.0e6 /* N/m per DOF: loads over it give the placeholder displacements */

typedef void (*progress_fn)(double fraction, const char *stage, intptr_t user);

static atomic_int cancel_flag;

EXPORT const char *fea_chrono_version(void) { return VERSION; }
EXPORT void fea_cancel(void) { atomic_store(&cancel_flag, 1); }
EXPORT void fea_free(void *p) { free(p); }

/* ---------- small JSON helpers ---------- */

static double num(const cJSON *o, const char *key, double fallback)
{
    const cJSON *v = cJSON_GetObjectItemCaseSensitive(o, key);
    return cJSON_IsNumber(v) ? v->valuedouble : fallback;
}

static const char *str(const cJSON *o, const char *key, const char *fallback)
{
    const cJSON *v = cJSON_GetObjectItemCaseSensitive(o, key);
    return cJSON_IsString(v) ? v->valuestring : fallback;
}

static const cJSON *item(const cJSON *o, const char *key) { return cJSON_GetObjectItemCaseSensitive(o, key); }

static cJSON *vec3(double x, double y, double z)
{
    double v[3] = {x, y, z};
    return cJSON_CreateDoubleArray(v, 3);
}

static int answer(cJSON *root, char **out)
{
    *out = cJSON_PrintUnformatted(root);
    cJSON_Delete(root);
    return *out ? 0 : 2;
}

static int fail(char **out, const char *message)
{
    cJSON *root = cJSON_CreateObject();
    cJSON_AddBoolToObject(root, "ok", 0);
    cJSON_AddStringToObject(root, "message", message);
    return answer(root, out) ? 2 : 1;
}

/* Reports a stage; true when a cancel has come (the flag is then cleared by the answer). */
static int stage(progress_fn cb, intptr_t user, double fraction, const char *text)
{
    if (cb) cb(fraction, text, user);
    return atomic_load(&cancel_flag);
}

static int cancelled(char **out)
{
    atomic_store(&cancel_flag, 0);
    cJSON *root = cJSON_CreateObject();
    cJSON_AddBoolToObject(root, "ok", 0);
    cJSON_AddBoolToObject(root, "cancelled", 1);
    cJSON_AddStringToObject(root, "message", "cancelled");
    answer(root, out);
    return 1;
}

static double now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1e3 + t.tv_nsec / 1e6;
}

/* ---------- the model: nodes, fixed DOFs, nodal loads ---------- */

typedef struct {
    int n, nsup, dofs;
    int *id, *sup;          /* node ids; support node ids */
    unsigned char *fix;     /* 6 per node: 1 = fixed */
    double *p, *load;       /* 3 per node; 6 per node (f, m) */
    double total[6];        /* sum of the nodal loads */
    double zmin, height;
    double mass;            /* of the beams and bars: density x A x length */
} Model;

static int node_index(const Model *m, int id)
{
    int lo = 0, hi = m->n - 1;  /* ModelTranslator writes the nodes by ascending id */
    while (lo <= hi) {
        int mid = (lo + hi) / 2;
        if (m->id[mid] == id) return mid;
        if (m->id[mid] < id) lo = mid + 1; else hi = mid - 1;
    }
    for (int i = 0; i < m->n; i++) if (m->id[i] == id) return i;
    return -1;
}

static void model_load(Model *m, const cJSON *in)
{
    const cJSON *nodes = item(in, "nodes"), *x;
    memset(m, 0, sizeof *m);
    m->n = cJSON_GetArraySize(nodes);
    m->id = calloc(m->n + 1, sizeof(int));
    m->fix = calloc(6 * m->n + 1, 1);
    m->p = calloc(3 * m->n + 1, sizeof(double));
    m->load = calloc(6 * m->n + 1, sizeof(double));
    m->sup = calloc(cJSON_GetArraySize(item(in, "supports")) + 1, sizeof(int));
    int i = 0;
    double zmax = 0;
    cJSON_ArrayForEach(x, nodes) {
        const cJSON *p = item(x, "p");
        m->id[i] = (int)num(x, "id", i + 1);
        for (int k = 0; k < 3; k++) m->p[3 * i + k] = cJSON_IsNumber(cJSON_GetArrayItem(p, k)) ? cJSON_GetArrayItem(p, k)->valuedouble : 0;
        double z = m->p[3 * i + 2];
        if (i == 0 || z < m->zmin) m->zmin = z;
        if (i == 0 || z > zmax) zmax = z;
        i++;
    }
    m->height = zmax - m->zmin > 0 ? zmax - m->zmin : 1;
    cJSON_ArrayForEach(x, item(in, "supports")) {
        int at = node_index(m, (int)num(x, "node", 0));
        if (at < 0) continue;
        m->sup[m->nsup++] = m->id[at];
        for (int k = 0; k < 6; k++) {
            const cJSON *f = cJSON_GetArrayItem(item(x, "fix"), k);
            if (cJSON_IsNumber(f) && f->valuedouble != 0) m->fix[6 * at + k] = 1;
            if (cJSON_IsTrue(f)) m->fix[6 * at + k] = 1;
        }
    }
    cJSON_ArrayForEach(x, item(in, "forces")) {
        int at = node_index(m, (int)num(x, "node", 0));
        if (at < 0) continue;
        for (int k = 0; k < 6; k++) {
            const cJSON *v = cJSON_GetArrayItem(item(x, k < 3 ? "f" : "m"), k % 3);
            double value = cJSON_IsNumber(v) ? v->valuedouble : 0;
            m->load[6 * at + k] += value;
            m->total[k] += value;
        }
    }
    m->dofs = 6 * m->n;
    for (i = 0; i < 6 * m->n; i++) m->dofs -= m->fix[i];
    const char *lines[] = {"beams", "bars"};
    for (int t = 0; t < 2; t++)
        cJSON_ArrayForEach(x, item(in, lines[t])) {
            const cJSON *ends = item(x, "n");
            int a = node_index(m, cJSON_IsNumber(cJSON_GetArrayItem(ends, 0)) ? cJSON_GetArrayItem(ends, 0)->valueint : 0);
            int b = node_index(m, cJSON_IsNumber(cJSON_GetArrayItem(ends, 1)) ? cJSON_GetArrayItem(ends, 1)->valueint : 0);
            const cJSON *mat = cJSON_GetArrayItem(item(in, "materials"), (int)num(x, "mat", 0));
            if (a < 0 || b < 0) continue;
            double dx = m->p[3 * b] - m->p[3 * a], dy = m->p[3 * b + 1] - m->p[3 * a + 1], dz = m->p[3 * b + 2] - m->p[3 * a + 2];
            m->mass += num(mat, "density", 0) * num(x, "A", 0) * sqrt(dx * dx + dy * dy + dz * dz);
        }
}

static void model_free(Model *m) { free(m->id); free(m->sup); free(m->fix); free(m->p); free(m->load); }

/* One frame: u and r, 3 per node in the order of nodeIds, from 6 values per node (fixed DOFs zero). */
static cJSON *frame(const Model *m, const char *label, double time, const double *d)
{
    cJSON *f = cJSON_CreateObject(), *u = cJSON_CreateArray(), *r = cJSON_CreateArray();
    cJSON_AddStringToObject(f, "label", label);
    cJSON_AddNumberToObject(f, "time", time);
    for (int i = 0; i < m->n; i++)
        for (int k = 0; k < 6; k++)
            cJSON_AddItemToArray(k < 3 ? u : r, cJSON_CreateNumber(m->fix[6 * i + k] ? 0 : d[6 * i + k]));
    cJSON_AddItemToObject(f, "u", u);
    cJSON_AddItemToObject(f, "r", r);
    return f;
}

/* The support reactions: the total load plus an extra force, shared equally, with the sign turned. */
static cJSON *reactions(const Model *m, double factor, const double extra[3])
{
    cJSON *list = cJSON_CreateArray();
    for (int s = 0; s < m->nsup; s++) {
        cJSON *r = cJSON_CreateObject();
        double share = -1.0 / m->nsup;
        cJSON_AddNumberToObject(r, "node", m->sup[s]);
        cJSON_AddItemToObject(r, "f", vec3(share * (factor * m->total[0] + extra[0]),
            share * (factor * m->total[1] + extra[1]), share * (factor * m->total[2] + extra[2])));
        cJSON_AddItemToObject(r, "m", vec3(share * factor * m->total[3], share * factor * m->total[4],
            share * factor * m->total[5]));
        cJSON_AddItemToArray(list, r);
    }
    return list;
}

/* Displacements: the nodal loads over the nominal stiffness, times a factor. */
static void load_shape(const Model *m, double factor, double *d)
{
    for (int i = 0; i < 6 * m->n; i++) d[i] = factor * m->load[i] / K_NOMINAL;
}

/* Displacements: a sway along axis (0 x, 1 y, 2 z) growing with height as h^power, times amplitude. */
static void sway_shape(const Model *m, int axis, double power, double amplitude, double *d)
{
    memset(d, 0, 6 * m->n * sizeof(double));
    for (int i = 0; i < m->n; i++) d[6 * i + axis] = amplitude * pow((m->p[3 * i + 2] - m->zmin) / m->height, power);
}

/* ---------- the analyses ---------- */

static void static_frames(const Model *m, cJSON *frames, double *d)
{
    double zero[3] = {0, 0, 0};
    load_shape(m, 1, d);
    cJSON *f = frame(m, "Static", 1, d);
    cJSON_AddItemToObject(f, "reactions", reactions(m, 1, zero));
    cJSON_AddItemToArray(frames, f);
}

static void modal_frames(const Model *m, cJSON *frames, double *d, const cJSON *options)
{
    int modes = (int)num(options, "modes", 6);
    /* ascending: k times the frequency of the nominal stiffness on the model's mass (1 kg when it has none) */
    double f1 = sqrt(K_NOMINAL / (m->mass > 0 ? m->mass : 1)) / (2 * M_PI);
    char label[64];
    for (int k = 1; k <= modes; k++) {
        snprintf(label, sizeof label, "Mode %d: %.3g Hz", k, k * f1);
        sway_shape(m, (k - 1) % 2, k, 1, d);
        cJSON *f = frame(m, label, 0, d);
        cJSON_AddNumberToObject(f, "mode", k);
        cJSON_AddNumberToObject(f, "frequency", k * f1);
        cJSON_AddNumberToObject(f, "period", 1.0 / (k * f1));
        cJSON_AddItemToArray(frames, f);
    }
}

/* Dynamic: one frame per time step (at most maxFrames); Nonlinear and Pushover: one per load step. */
static void stepped_frames(const Model *m, cJSON *frames, double *d, const cJSON *options, int timed)
{
    double duration = num(options, "duration", 1), dt = num(options, "timeStep", duration / 200);
    int steps = timed ? (int)ceil(duration / (dt > 0 ? dt : duration / 200) - 1e-9) : (int)num(options, "loadSteps", 10);
    int max = (int)num(options, "maxFrames", 200), stride = 1, count;
    char label[64];
    if (steps < 1) steps = 1;
    while (steps / stride > max) stride++;
    count = steps / stride;
    for (int s = timed ? 0 : 1; s <= count; s++) {
        double x = (double)s / count;
        if (timed) snprintf(label, sizeof label, "t = %.4g s", x * duration);
        else snprintf(label, sizeof label, "Load factor %.4g", x);
        load_shape(m, timed ? sin(M_PI / 2 * x) : x, d);
        cJSON_AddItemToArray(frames, frame(m, label, timed ? x * duration : x, d));
    }
}

/* Wave: phaseSteps frames per design case, the reactions carrying the loads and a nominal wave force. */
static void wave_frames(const Model *m, cJSON *root, cJSON *frames, double *d, const cJSON *in)
{
    const cJSON *off = item(in, "offshore"), *options = item(in, "options"), *c;
    int phases = (int)num(options, "phaseSteps", 8), index = 0, ncases = cJSON_GetArraySize(item(off, "cases"));
    cJSON *cases = cJSON_CreateArray(), *one = NULL;
    char label[160];
    if (phases < 1) phases = 1;
    if (ncases == 0) {  /* no design case: the study's sea state as one case */
        one = cJSON_CreateArray();
        cJSON *sole = cJSON_CreateObject();
        cJSON_AddStringToObject(sole, "name", "Sea state");
        if (item(off, "sea")) cJSON_AddItemToObject(sole, "sea", cJSON_Duplicate(item(off, "sea"), 1));
        cJSON_AddItemToArray(one, sole);
    }
    const cJSON *list = one ? one : item(off, "cases");
    cJSON_ArrayForEach(c, list) {
        const cJSON *sea = item(c, "sea");
        double h = num(sea, "H", num(sea, "Hs", 0)), heading = num(sea, "heading", 0) * M_PI / 180;
        double perm = num(c, "permanentFactor", 1), env = num(c, "environmentalFactor", 1);
        double wave = env * 1025 * 9.80665 * h * h / 8;  /* nominal: the energy of the wave per metre of crest */
        cJSON *out = cJSON_CreateObject(), *fp = cJSON_CreateArray(), *fi = cJSON_CreateArray();
        for (int k = 0; k < phases; k++) {
            double phase = 360.0 * k / phases, w = wave * cos(phase * M_PI / 180);
            double extra[3] = {w * cos(heading), w * sin(heading), 0};
            snprintf(label, sizeof label, "%s · phase %.0f°", str(c, "name", "Case"), phase);
            load_shape(m, perm, d);
            cJSON *f = frame(m, label, phase, d);
            if (item(c, "id")) cJSON_AddNumberToObject(f, "designCase", num(c, "id", 0));
            cJSON_AddItemToObject(f, "reactions", reactions(m, perm, extra));
            cJSON_AddItemToArray(frames, f);
            cJSON_AddItemToArray(fp, cJSON_CreateNumber(k));
            cJSON_AddItemToArray(fi, cJSON_CreateNumber(index++));
        }
        if (item(c, "id")) cJSON_AddNumberToObject(out, "id", num(c, "id", 0));
        cJSON_AddStringToObject(out, "name", str(c, "name", "Case"));
        cJSON_AddNumberToObject(out, "maxShearPhase", 0);   /* cos is largest at phase 0 */
        cJSON_AddItemToObject(out, "framePhases", fp);
        cJSON_AddItemToObject(out, "frames", fi);
        cJSON_AddItemToArray(cases, out);
    }
    cJSON_Delete(one);
    cJSON *offshore = cJSON_AddObjectToObject(root, "offshore");
    cJSON_AddItemToObject(offshore, "cases", cases);
}

/* The base shear capacity of the placeholder push: a fifth of the vertical loads, else 100 kN. */
static double yield_shear(const Model *m) { return fabs(m->total[2]) > 0 ? 0.2 * fabs(m->total[2]) : 1e5; }

static cJSON *hinge_list(const cJSON *in, int yielded, double phi_max)
{
    cJSON *list = cJSON_CreateArray();
    const cJSON *h, *b;
    cJSON_ArrayForEach(h, item(item(in, "frameHinges"), "hinges")) {
        int element = (int)num(h, "element", 0), end = (int)num(h, "end", 0), node = 0;
        cJSON_ArrayForEach(b, item(in, "beams"))
            if ((int)num(b, "id", -1) == element) {
                const cJSON *n = cJSON_GetArrayItem(item(b, "n"), end == 1 ? 1 : 0);
                node = cJSON_IsNumber(n) ? n->valueint : 0;
            }
        cJSON *o = cJSON_CreateObject();
        cJSON_AddNumberToObject(o, "element", element);
        cJSON_AddNumberToObject(o, "end", end);
        if (yielded >= 0) {  /* a pushover hinge */
            cJSON_AddBoolToObject(o, "yielded", yielded);
            cJSON_AddNumberToObject(o, "node", node);
        } else {             /* a time history hinge */
            cJSON_AddNumberToObject(o, "phiY", 0.01);
            cJSON_AddNumberToObject(o, "phiMax", phi_max);
        }
        cJSON_AddItemToArray(list, o);
    }
    return list;
}

/* Frame pushover: a bilinear curve to the target drift, or its backbone along the cyclic amplitudes. */
static void frame_pushover(const Model *m, cJSON *root, cJSON *frames, double *d, const cJSON *in)
{
    const cJSON *fp = item(in, "framePushover"), *cyc = item(fp, "cyclic"), *a;
    int axis = strcmp(str(fp, "direction", "X"), "Y") == 0, steps = (int)num(fp, "steps", 100), n = 0, yield_step = -1;
    double h = m->height, target = num(fp, "targetDrift", 0.02) * h, dy = target / 5, vy = yield_shear(m);
    int cycles = (int)num(cyc, "cycles", 2);
    if (steps < 1) steps = 1;
    double *path = malloc(sizeof(double) * (cyc ? 8 * cycles * cJSON_GetArraySize(item(cyc, "amplitudes")) + 1 : steps + 1));
    char label[64];
    path[n++] = 0;
    if (cyc) {   /* each cycle: up to +a, down to -a, back to 0, in eighths */
        cJSON_ArrayForEach(a, item(cyc, "amplitudes"))
            for (int c = 0; c < cycles; c++)
                for (int q = 1; q <= 8; q++) path[n++] = a->valuedouble * h * sin(M_PI / 4 * q);
    } else {
        for (int s = 1; s <= steps; s++) path[n++] = target * s / steps;
    }
    cJSON *disp = cJSON_CreateArray(), *shear = cJSON_CreateArray();
    for (int s = 0; s < n; s++) {
        double x = path[s] / dy, v = vy * (fabs(x) < 1 ? x : (x > 0 ? 1 : -1) * (1 + 0.02 * (fabs(x) - 1)));
        if (yield_step < 0 && fabs(x) >= 1) yield_step = s;
        cJSON_AddItemToArray(disp, cJSON_CreateNumber(path[s]));
        cJSON_AddItemToArray(shear, cJSON_CreateNumber(v));
        snprintf(label, sizeof label, "Step %d: roof %.4g m", s, path[s]);
        sway_shape(m, axis, 1, path[s], d);
        cJSON_AddItemToArray(frames, frame(m, label, s, d));
    }
    free(path);
    cJSON *out = cJSON_AddObjectToObject(root, "framePushover");
    cJSON_AddItemToObject(out, "displacement", disp);
    cJSON_AddItemToObject(out, "baseShear", shear);
    cJSON_AddNumberToObject(out, "height", h);
    cJSON_AddBoolToObject(out, "cyclic", cyc != NULL);
    cJSON_AddBoolToObject(out, "stopped", 0);
    cJSON *hinges = hinge_list(in, yield_step >= 0, 0), *events = cJSON_CreateArray(), *x;
    if (yield_step >= 0)
        cJSON_ArrayForEach(x, hinges) {
            cJSON *e = cJSON_CreateObject();
            cJSON_AddNumberToObject(e, "step", yield_step);
            cJSON_AddStringToObject(e, "kind", "yield");
            cJSON_AddNumberToObject(e, "element", num(x, "element", 0));
            cJSON_AddNumberToObject(e, "end", num(x, "end", 0));
            cJSON_AddItemToArray(events, e);
        }
    cJSON_AddItemToObject(out, "events", events);
    cJSON_AddItemToObject(out, "hinges", hinges);
}

static double peak_of(const cJSON *list)
{
    double peak = 0;
    const cJSON *v;
    cJSON_ArrayForEach(v, list) if (cJSON_IsNumber(v) && fabs(v->valuedouble) > peak) peak = fabs(v->valuedouble);
    return peak;
}

/* Frame time history: drifts in proportion to the peak ground acceleration (1 % roof drift per g). */
static void frame_time_history(const Model *m, cJSON *root, cJSON *frames, double *d, const cJSON *in)
{
    const cJSON *th = item(in, "timeHistory");
    int axis = strcmp(str(item(in, "framePushover"), "direction", "X"), "Y") == 0;
    int samples = cJSON_GetArraySize(item(th, "accel"));
    double dt = num(th, "dt", 0.01), duration = samples * dt + num(th, "tail", 5), g = 9.80665;
    double roof = 0.01 * peak_of(item(th, "accel")) / g, limit = num(th, "driftLimit", 0.1);
    int steps = (int)ceil(duration / dt), stride = (int)num(th, "frameStride", 1), count, collapsed = 1.2 * roof > limit;
    char label[64];
    if (stride < 1) stride = 1;
    while (steps / stride > 200) stride++;
    count = cJSON_IsTrue(item(th, "summaryOnly")) ? 0 : steps / stride;
    for (int s = 0; s <= count; s++) {
        double t = count ? duration * s / count : duration;
        snprintf(label, sizeof label, "t = %.4g s", t);
        sway_shape(m, axis, 1, roof * m->height * sin(2 * M_PI * t), d);
        cJSON_AddItemToArray(frames, frame(m, label, t, d));
    }
    cJSON *out = cJSON_AddObjectToObject(root, "frameTimeHistory"), *peak = cJSON_AddObjectToObject(out, "peak");
    cJSON_AddStringToObject(out, "solver", "chrono");
    cJSON_AddNumberToObject(out, "gravityYield", 0);
    cJSON_AddNumberToObject(peak, "roofDrift", roof);
    cJSON_AddNumberToObject(peak, "storyDrift", 1.2 * roof);
    cJSON_AddNumberToObject(peak, "shear", yield_shear(m) * fmin(1, roof / 0.01));
    if (item(th, "accel2"))
        cJSON_AddNumberToObject(cJSON_AddObjectToObject(out, "peak2"), "roofDrift", 0.01 * peak_of(item(th, "accel2")) / g);
    cJSON_AddNumberToObject(out, "residualRoof", 0);
    cJSON_AddBoolToObject(out, "collapsed", collapsed);
    if (collapsed) {
        cJSON *c = cJSON_AddObjectToObject(out, "collapse");
        cJSON_AddNumberToObject(c, "time", samples * dt / 2);
        cJSON_AddStringToObject(c, "reason", "drift");
    }
    cJSON_AddItemToObject(out, "hinges", hinge_list(in, -1, roof));
}

/* Frame collapse, one scenario: the node above the removed column drops a third of the limit. */
static void frame_collapse(const Model *m, cJSON *root, cJSON *frames, double *d, const cJSON *in)
{
    const cJSON *col = item(in, "collapse"), *sc = item(col, "scenario");
    int statics = strcmp(str(col, "procedure", "dynamic"), "static") == 0, steps = (int)num(col, "steps", 40);
    int at = node_index(m, (int)num(sc, "node", 0));
    double limit = num(col, "limit", 0.1), omega = num(col, "omega", 2), capacity = 1.25 * omega;
    double duration = num(col, "periods", 6) * 0.1;
    char label[64];
    if (steps < 1) steps = 1;
    for (int s = 1; s <= steps; s++) {
        double x = (double)s / steps;
        memset(d, 0, 6 * m->n * sizeof(double));
        if (at >= 0) d[6 * at + 2] = -limit / 3 * x;
        if (statics) snprintf(label, sizeof label, "Load factor %.4g", x * capacity);
        else snprintf(label, sizeof label, "t = %.4g s", x * duration);
        cJSON_AddItemToArray(frames, frame(m, label, statics ? x * capacity : x * duration, d));
    }
    cJSON *out = cJSON_AddObjectToObject(root, "frameCollapse"), *list = cJSON_AddArrayToObject(out, "scenarios");
    cJSON *one = cJSON_CreateObject();
    cJSON_AddStringToObject(out, "solver", "chrono");
    cJSON_AddStringToObject(one, "name", str(sc, "name", "Scenario"));
    if (item(sc, "node")) cJSON_AddNumberToObject(one, "node", num(sc, "node", 0));
    cJSON_AddNumberToObject(one, "gravityYield", 0);
    cJSON_AddNumberToObject(one, "limit", limit);
    cJSON_AddStringToObject(one, "procedure", statics ? "static" : "dynamic");
    cJSON_AddNumberToObject(one, "omega", omega);
    cJSON_AddNumberToObject(one, "omegaStep", statics ? (int)ceil(steps * omega / capacity) : -1);
    cJSON_AddNumberToObject(one, "capacity", capacity);
    cJSON_AddItemToArray(list, one);
    cJSON_AddStringToObject(root, "solver", "chrono");
}

/* ---------- the runs ---------- */

static int run(const char *text, progress_fn cb, intptr_t user, char **out, const char *solver)
{
    double start = now_ms();
    *out = NULL;
    if (stage(cb, user, 0.0, "Stand-in · reading the model")) return cancelled(out);
    cJSON *in = cJSON_Parse(text ? text : "");
    if (!cJSON_IsObject(in)) { cJSON_Delete(in); return fail(out, "The input is not a JSON object."); }

    Model m;
    model_load(&m, in);
    const char *analysis = str(in, "analysis", "static");
    const cJSON *options = item(in, "options");
    double *d = calloc(6 * m.n + 1, sizeof(double));
    char text_buf[200];

    cJSON *root = cJSON_CreateObject();
    cJSON_AddBoolToObject(root, "ok", 1);
    snprintf(text_buf, sizeof text_buf, "%s: %s answered from the input (no solve).", VERSION, analysis);
    cJSON_AddStringToObject(root, "message", text_buf);
    cJSON_AddStringToObject(root, "analysis", analysis);
    cJSON_AddStringToObject(root, "version", VERSION);
    cJSON_AddItemToObject(root, "nodeIds", cJSON_CreateIntArray(m.id, m.n));
    cJSON *frames = cJSON_AddArrayToObject(root, "frames");
    cJSON_AddItemToArray(cJSON_AddArrayToObject(root, "warnings"), cJSON_CreateString(NOTE));
    cJSON *log = cJSON_AddArrayToObject(root, "log");
    snprintf(text_buf, sizeof text_buf, "%s stand-in: %d nodes, %d supports, %d DOFs.", solver, m.n, m.nsup, m.dofs);
    cJSON_AddItemToArray(log, cJSON_CreateString(text_buf));

    if (stage(cb, user, 0.5, "Stand-in · writing the frames")) {
        cJSON_Delete(root); cJSON_Delete(in); free(d); model_free(&m);
        return cancelled(out);
    }
    if (!strcmp(analysis, "modal")) modal_frames(&m, frames, d, options);
    else if (!strcmp(analysis, "dynamic")) stepped_frames(&m, frames, d, options, 1);
    else if (!strcmp(analysis, "nonlinear") || !strcmp(analysis, "pushover")) stepped_frames(&m, frames, d, options, 0);
    else if (!strcmp(analysis, "wave")) wave_frames(&m, root, frames, d, in);
    else if (!strcmp(analysis, "framepushover")) frame_pushover(&m, root, frames, d, in);
    else if (!strcmp(analysis, "frametimehistory")) frame_time_history(&m, root, frames, d, in);
    else if (!strcmp(analysis, "framecollapse")) frame_collapse(&m, root, frames, d, in);
    else static_frames(&m, frames, d);   /* static, and one frame for the other studies */

    cJSON *stats = cJSON_AddObjectToObject(root, "stats");
    cJSON_AddNumberToObject(stats, "dofs", m.dofs);
    cJSON_AddNumberToObject(stats, "ms", now_ms() - start);
    cJSON_Delete(in);
    free(d);
    model_free(&m);
    if (stage(cb, user, 1.0, "Stand-in · done")) { cJSON_Delete(root); return cancelled(out); }
    return answer(root, out);
}

EXPORT int fea_chrono_run(const char *in, progress_fn cb, intptr_t user, char **out)
{
    return run(in, cb, user, out, "Chrono");
}

EXPORT int fea_mfem_run(const char *in, progress_fn cb, intptr_t user, char **out)
{
    return run(in, cb, user, out, "MFEM");
}

/* CBFEM: every load case of the connection (loadCases, else cases; one when neither) converges. */
EXPORT int fea_cbfem_run(const char *text, progress_fn cb, intptr_t user, int threads, char **out)
{
    double start = now_ms();
    *out = NULL;
    if (stage(cb, user, 0.0, "Stand-in · reading the connection")) return cancelled(out);
    cJSON *in = cJSON_Parse(text ? text : "");
    if (!cJSON_IsObject(in)) { cJSON_Delete(in); return fail(out, "The connection model is not a JSON object."); }
    const cJSON *list = item(in, "loadCases") ? item(in, "loadCases") : item(in, "cases"), *c;
    Model m;
    model_load(&m, in);
    cJSON *root = cJSON_CreateObject(), *cases = cJSON_CreateArray();
    cJSON_AddBoolToObject(root, "ok", 1);
    cJSON_AddStringToObject(root, "message", VERSION ": connection answered from the input (no solve).");
    int i = 0;
    do {  /* one case at least */
        c = cJSON_GetArrayItem(list, i);
        cJSON *o = cJSON_CreateObject();
        if (item(c, "id")) cJSON_AddItemToObject(o, "id", cJSON_Duplicate(item(c, "id"), 1));
        cJSON_AddStringToObject(o, "name", str(c, "name", "Load case"));
        cJSON_AddBoolToObject(o, "converged", 1);
        cJSON_AddItemToArray(cases, o);
    } while (++i < cJSON_GetArraySize(list));
    cJSON_AddItemToObject(cJSON_AddObjectToObject(root, "cbfem"), "cases", cases);
    cJSON_AddItemToArray(cJSON_AddArrayToObject(root, "warnings"), cJSON_CreateString(NOTE));
    char line[100];
    snprintf(line, sizeof line, "CBFEM stand-in: %d load case%s, %d thread%s asked.", i, i == 1 ? "" : "s", threads, threads == 1 ? "" : "s");
    cJSON_AddItemToArray(cJSON_AddArrayToObject(root, "log"), cJSON_CreateString(line));
    cJSON *stats = cJSON_AddObjectToObject(root, "stats");
    cJSON_AddNumberToObject(stats, "dofs", m.dofs);
    cJSON_AddNumberToObject(stats, "ms", now_ms() - start);
    model_free(&m);
    cJSON_Delete(in);
    if (stage(cb, user, 1.0, "Stand-in · done")) { cJSON_Delete(root); return cancelled(out); }
    return answer(root, out);
}

/* ---------- bemio: the stand-in keeps the hydrodynamic data as JSON in the .h5 path and names HDF5 ---------- */

static char *read_all(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *text = malloc(size + 1);
    size_t got = text ? fread(text, 1, size, f) : 0;
    fclose(f);
    if (text) text[got] = 0;
    return text;
}

static char *stem(const char *path)
{
    const char *base = strrchr(path, '/'), *b2 = strrchr(path, '\\');
    base = b2 > base ? b2 : base;
    base = base ? base + 1 : path;
    char *name = strdup(base), *dot = strrchr(name, '.');
    if (dot && dot != name) *dot = 0;
    return name;
}

EXPORT int fea_bemio_read(const char *path, char **out)
{
    char message[600];
    *out = NULL;
    if (!path || !*path) return fail(out, "No hydrodynamic file was given.");
    char *text = read_all(path);
    if (!text) {
        snprintf(message, sizeof message, "The hydrodynamic file %s could not be opened.", path);
        return fail(out, message);
    }
    /* an HDF5 file (the Capytaine bridge's) is named by its stem; its data is not read */
    int hdf5 = strncmp(text, "\211HDF\r\n\032\n", 8) == 0;
    cJSON *file = hdf5 ? cJSON_CreateObject() : cJSON_Parse(text);
    free(text);
    if (!file) {
        snprintf(message, sizeof message, "The Chrono stand-in reads only the JSON files its bemio write makes (HDF5 only by name): %s.", path);
        return fail(out, message);
    }
    cJSON *data = cJSON_DetachItemFromObjectCaseSensitive(file, "data");
    cJSON *root = cJSON_CreateObject();
    char *name = stem(path);
    cJSON_AddBoolToObject(root, "ok", 1);
    cJSON_AddStringToObject(root, "name", name);
    cJSON_AddStringToObject(root, "path", path);
    cJSON_AddItemToObject(root, "data", data ? data : file);
    if (data) cJSON_Delete(file);
    free(name);
    return answer(root, out);
}

EXPORT int fea_bemio_write(const char *json, char **out)
{
    char message[600];
    *out = NULL;
    cJSON *request = cJSON_Parse(json ? json : "");
    const char *output = str(request, "output", NULL);
    if (!output || !*output) { cJSON_Delete(request); return fail(out, "The request has no output path."); }
    cJSON *file = cJSON_CreateObject();
    cJSON_AddStringToObject(file, "format", "GalveRix Chrono stand-in bemio JSON");
    cJSON_AddStringToObject(file, "name", str(request, "name", "hydro"));
    cJSON *data = cJSON_Duplicate(item(request, "data") ? item(request, "data") : request, 1);
    if (!item(request, "data")) cJSON_DeleteItemFromObjectCaseSensitive(data, "output");
    cJSON_AddItemToObject(file, "data", data);
    char *text = cJSON_PrintUnformatted(file);
    cJSON_Delete(file);
    FILE *f = fopen(output, "wb");
    int written = f && fputs(text, f) >= 0;
    if (f && fclose(f) != 0) written = 0;
    free(text);
    if (!written) {
        snprintf(message, sizeof message, "The hydrodynamic file %s could not be written.", output);
        cJSON_Delete(request);
        return fail(out, message);
    }
    cJSON *root = cJSON_CreateObject();
    cJSON_AddBoolToObject(root, "ok", 1);
    cJSON_AddStringToObject(root, "name", str(request, "name", "hydro"));
    cJSON_AddStringToObject(root, "output", output);
    cJSON_Delete(request);
    return answer(root, out);
}
