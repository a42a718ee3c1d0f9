// A plain stand-in for ioc.jar, the offline compiler's Java GUI, which is a whole program outside
// this project: it says what it was started with, and exits 0 when its one argument is x86 or x64.
public class Ioc {
    public static void main(String[] args) {
        System.out.println("ioc.jar stand-in started with: " + String.join(" ", args));
        if (args.length != 1 || !(args[0].equals("x86") || args[0].equals("x64"))) {
            System.out.println("usage: java -jar ioc.jar x86|x64");
            System.exit(1);
        }
    }
}
