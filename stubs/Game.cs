/*
 * Stand-in for the game: prints the arguments the launcher started it with and exits.
 * Built with mcs into 開拓者.exe and served by the patch stand-in like any game file.
 */
using System;

namespace Pioneer.Launcher {
    static class Game {
        static void Main(string[] args) {
            Console.WriteLine("開拓者 started with: " + string.Join(" ", args));
        }
    }
}
