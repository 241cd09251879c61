package covman;

import java.io.FileWriter;
import java.io.IOException;

// Appends one line to coverageresult: the id, and for a branch its truth value.
public class CovMan {
    private static void write(String line) {
        try (FileWriter w = new FileWriter("coverageresult", true)) {
            w.write(line + "\n");
        } catch (IOException e) {
            throw new RuntimeException(e);
        }
    }

    public static void statement(int id) {
        write(String.valueOf(id));
    }

    public static boolean branch(int id, boolean value) {
        write(id + " " + (value ? 1 : 0));
        return value;
    }
}
