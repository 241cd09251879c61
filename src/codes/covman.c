#include <stdio.h>
#include "covman.h"

/* Appends one line to coverageresult: the id, and for a branch its truth value. */
static void covman_write(int id, int value)
{
    FILE *f = fopen("coverageresult", "a");
    if (f == NULL) return;
    if (value < 0) fprintf(f, "%d\n", id);
    else fprintf(f, "%d %d\n", id, value);
    fclose(f);
}

void covman_statement(int id)
{
    covman_write(id, -1);
}

int covman_branch(int id, int value)
{
    covman_write(id, value != 0);
    return value != 0;
}
