/* Stand-in for the native evaluator library, which reads the flow solver's result files. This one
   reads a plain-text result file instead: one sample a line, "variable quantity unit x y z value...",
   coordinates in metres, at most 9 values; blank lines and lines starting with '#' are skipped.
   The lists arrive as the COM interfaces IListCpp and IEnumeratorCpp of stubs/ListCpp.cs. */
#include <iconv.h>
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { uint16_t vt, reserved[3]; union { int32_t i; double d; uint16_t *s; void *p[2]; }; } VARIANT;
typedef struct Enum { const struct { void *queryInterface, *addRef; int32_t (*release)(struct Enum *);
    int32_t (*moveNext)(struct Enum *, int16_t *); int32_t (*current)(struct Enum *, VARIANT *); } *v; } Enum;
typedef struct List { const struct { void *queryInterface, *addRef, *release;
    int32_t (*getEnumerator)(struct List *, Enum **); int32_t (*add)(struct List *, VARIANT); } *v; } List;
enum { VT_I4 = 3, VT_R8 = 5, VT_BSTR = 8, VT_UI4 = 19 };

/* Converts inBytes of text between encodings into out; returns the bytes written. */
static size_t convert(const char *to, const char *from, const void *in, size_t inBytes, void *out, size_t room)
{
    char *source = (char *)in, *target = out;
    size_t left = room;
    iconv_t cd = iconv_open(to, from);
    iconv(cd, &source, &inBytes, &target, &left);
    iconv_close(cd);
    return room - left;
}

/* BSTR (UTF-16 after a uint32 byte length) to UTF-8; NULL stays NULL. */
static char *text(uint16_t *bstr)
{
    if (!bstr) return NULL;
    uint32_t bytes = ((uint32_t *)bstr)[-1];
    char *out = calloc(bytes * 2 + 1, 1);
    convert("UTF-8", "UTF-16LE", bstr, bytes, out, bytes * 2);
    return out;
}

static void add(List *list, uint16_t vt, double number, const char *string)
{
    VARIANT v = { vt };
    uint32_t *bstr = NULL;
    if (vt == VT_BSTR) {
        size_t room = strlen(string) * 2;
        bstr = calloc(room + 6, 1);
        bstr[0] = convert("UTF-16LE", "UTF-8", string, strlen(string), bstr + 1, room);
        v.s = (uint16_t *)(bstr + 1);
    } else if (vt == VT_R8) {
        v.d = number;
    } else {
        v.i = (int32_t)number;
    }
    list->v->add(list, v);
    free(bstr);
}

static Enum *enumerate(List *list)
{
    Enum *e = NULL;
    list->v->getEnumerator(list, &e);
    return e;
}

static int next(Enum *e, VARIANT *v)
{
    int16_t more = 0;
    e->v->moveNext(e, &more);
    if (more) e->v->current(e, v);
    return more;
}

static void error(List *errors, const char *format, const char *a, const char *b)
{
    char message[1024];
    snprintf(message, sizeof message, format, a, b);
    add(errors, VT_BSTR, 0, message);
}

typedef struct { char *line, *field[15]; int values; double number[12]; } Sample;

void CreateVolumeFromOneOrMoreResult(uint16_t *exportToFileName, List *packedBounds, uint16_t *lengthUnit,
    List *variables, List *quantities, uint16_t *resultFileName, List *outVariables, List *outQuantities,
    List *ids, List *units, List *numComponents, List *mins, List *maxs, List *errors)
{
    char *exportName = text(exportToFileName), *unit = text(lengthUnit), *resultName = text(resultFileName);
    double box[15], scale = 1;
    int boxed = 0, ok = 1;
    VARIANT v, w;
    Enum *e = enumerate(packedBounds);
    while (boxed < 15 && next(e, &v)) box[boxed++] = v.d;
    e->v->release(e);
    if (boxed) {
        if (unit && !strcmp(unit, "cm")) scale = 0.01;
        else if (unit && !strcmp(unit, "mm")) scale = 0.001;
        else if (!unit || strcmp(unit, "m")) {
            ok = 0;
            error(errors, "Unknown length unit '%s': use m, cm or mm.", unit, NULL);
        }
        for (int j = 0; j < 6; j++) box[j] *= scale;
    }

    Sample *samples = NULL;
    size_t count = 0, size = 0;
    char *line = NULL;
    FILE *in = fopen(resultName, "r");
    int readable = in != NULL;
    if (!readable) error(errors, "Cannot read result file '%s'.", resultName, NULL);
    while (readable && getline(&line, &size, in) >= 0) {
        Sample s = { line, { strtok(line, " \t\r\n") } };
        if (!s.field[0] || s.field[0][0] == '#') continue;
        int n = 1;
        while (n < 15 && (s.field[n] = strtok(NULL, " \t\r\n"))) n++;
        if (n < 7) continue;
        s.values = n - 6;
        for (int k = 3; k < n; k++) s.number[k - 3] = atof(s.field[k]);
        samples = realloc(samples, ++count * sizeof s);
        samples[count - 1] = s;
        line = NULL;
    }
    if (readable) fclose(in);
    free(line);
    FILE *out = fopen(exportName, "w");
    if (!out) error(errors, "Cannot write export file '%s'.", exportName, NULL);

    Enum *ev = enumerate(variables), *eq = enumerate(quantities);
    for (uint32_t id = 1; readable && next(ev, &v) && next(eq, &w); id++) {
        char *variable = text(v.s), *quantity = text(w.s);
        double low[9], high[9];
        int found = 0, counted = 0, components = 0;
        char *unitRead = NULL;
        for (size_t i = 0; i < count; i++) {
            Sample *s = &samples[i];
            if (strcmp(s->field[0], variable) || strcmp(s->field[1], quantity)) continue;
            found = 1;
            int inside = ok;
            for (int k = 0; inside && k < 3 && boxed; k++) {
                double along = 0;
                for (int j = 0; j < 3; j++) along += (s->number[j] - box[j]) * box[6 + 3 * k + j];
                inside = fabs(along) <= box[3 + k];
            }
            if (!inside) continue;
            if (!counted++) {
                components = s->values;
                unitRead = s->field[2];
                memcpy(low, s->number + 3, sizeof low);
                memcpy(high, s->number + 3, sizeof high);
            }
            for (int j = 0; j < components; j++) {
                low[j] = fmin(low[j], s->number[3 + j]);
                high[j] = fmax(high[j], s->number[3 + j]);
            }
            if (out) {
                fprintf(out, "%u", id);
                for (int k = 3; k < 6 + s->values; k++) fprintf(out, " %s", s->field[k]);
                fputc('\n', out);
            }
        }
        if (!found) error(errors, "Variable '%s' with quantity '%s' is not in the result file.", variable, quantity);
        else if (ok && !counted) error(errors, "Variable '%s' with quantity '%s' has no sample inside the box.", variable, quantity);
        else if (ok) {
            add(outVariables, VT_BSTR, 0, variable);
            add(outQuantities, VT_BSTR, 0, quantity);
            add(ids, VT_UI4, id, NULL);
            add(units, VT_BSTR, 0, unitRead);
            add(numComponents, VT_I4, components, NULL);
            for (int j = 0; j < components; j++) {
                add(mins, VT_R8, low[j], NULL);
                add(maxs, VT_R8, high[j], NULL);
            }
        }
        free(variable);
        free(quantity);
    }
    ev->v->release(ev);
    eq->v->release(eq);
    if (out) fclose(out);
    for (size_t i = 0; i < count; i++) free(samples[i].line);
    free(samples);
    free(exportName);
    free(unit);
    free(resultName);
}
