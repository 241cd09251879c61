#ifndef COVMAN_H
#define COVMAN_H

void covman_statement(int id);
int covman_branch(int id, int value);

#endif
