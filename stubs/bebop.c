/* Stand-in for the native Bebop interface library, which can't be had here: only the functions the
   managed wrapper calls, built into libbebop.so. */
#include <fenv.h>
#include <stdbool.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct Variable
{
   char *id, *type;
   unsigned char *data;
   int bytes, rows, cols;
   bool copied;
   struct Variable *next;
} Variable;

typedef struct { Variable *first; } BebopVariableCollection;

typedef struct
{
   const char *mediator;
   Variable *first;
   char *measurement;
} BebopInterface;

/* one debug level for the whole library */
static int debugLevel = 0;

static void freeVariable (Variable *v)
{
   free(v->id);
   free(v->type);
   if (v->copied) free(v->data);
   free(v);
}

BebopInterface *new_BebopInterface (const char *mediator)
{
   BebopInterface *p = calloc(1, sizeof *p);
   p->mediator = mediator;
   return p;
}

void delete_BebopInterface (BebopInterface *p)
{
   while (p->first)
   {
      Variable *next = p->first->next;
      freeVariable(p->first);
      p->first = next;
   }
   free(p->measurement);
   free(p);
}

const char *getMediator_BebopInterface (BebopInterface *p)
{
   return p->mediator;
}

void setDebugLevel_BebopInterface (BebopInterface *p, int level)
{
   debugLevel = level;
   if (debugLevel >= 1) fprintf(stderr, "bebop: debug level %d\n", level);
}

void setParallelMode_BebopInterface (BebopInterface *p, const char *mode)
{
   if (debugLevel >= 1) fprintf(stderr, "bebop: parallel mode %s\n", mode);
}

bool initFPU_BebopInterface (BebopInterface *p)
{
   return fesetround(FE_TONEAREST) == 0 && feclearexcept(FE_ALL_EXCEPT) == 0;
}

BebopVariableCollection *new_BebopVariableCollection (void)
{
   return calloc(1, sizeof (BebopVariableCollection));
}

void add_BebopVariableCollection (BebopVariableCollection *c, const char *id, const char *type,
                                  void *data, int bytes, int rows, int cols, bool copy)
{
   Variable *v = calloc(1, sizeof *v), **at = &c->first;
   v->id = strdup(id);
   v->type = strdup(type);
   v->data = copy ? memcpy(malloc(bytes), data, bytes) : data;
   v->bytes = bytes;
   v->rows = rows;
   v->cols = cols;
   v->copied = copy;
   while (*at) at = &(*at)->next;
   *at = v;
}

/* Takes over the collection's variables: a known id is replaced in its place, a new one goes last. */
void setInputData_BebopInterface (BebopInterface *p, BebopVariableCollection *c)
{
   Variable *v = c->first;
   while (v)
   {
      Variable *next = v->next, **at = &p->first;
      if (debugLevel >= 1) fprintf(stderr, "bebop: input %s\n", v->id);
      while (*at && strcmp((*at)->id, v->id) != 0) at = &(*at)->next;
      v->next = *at ? (*at)->next : NULL;
      if (*at) freeVariable(*at);
      *at = v;
      v = next;
   }
   free(c);
}

const char *getMeasurement_BebopInterface (BebopInterface *p)
{
   size_t size = 1;
   Variable *v;
   for (v = p->first; v; v = v->next) size += strlen(v->id) + strlen(v->type) + 2 * v->bytes + 30;
   char *s = p->measurement = realloc(p->measurement, size);
   *s = '\0';
   for (v = p->first; v; v = v->next)
   {
      s += sprintf(s, "%s %s %dx%d ", v->id, v->type, v->rows, v->cols);
      for (int i = 0; i < v->bytes; i++) s += sprintf(s, "%02x", v->data[i]);
      s += sprintf(s, "\n");
   }
   return p->measurement;
}
