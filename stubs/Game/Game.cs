// Stand-in for the game, a host program that can't be had here: it writes each argument it was
// started with on its own line to game-args.txt beside itself, and exits.
using System;
using System.IO;

class Game {
    static void Main(string[] args) {
        File.WriteAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game-args.txt"), args);
    }
}
