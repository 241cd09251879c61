# Appends one line to coverageresult: the id, and for a branch its truth value.
def _write(line):
    with open('coverageresult', 'a') as f:
        f.write(line + '\n')


def statement(id):
    _write(str(id))


def branch(id, value):
    _write('%d %d' % (id, 1 if value else 0))
    return bool(value)
