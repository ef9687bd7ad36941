// Stand-in for the installer that DownloadSetup fetches and starts: prints the switches it was
// given on one line and exits with 0. Built by stubs/release-server with mcs.
using System;

static class Setup {
    private static int Main(string[] args) {
        Console.WriteLine("switches: " + String.Join(" ", args));
        return 0;
    }
}
