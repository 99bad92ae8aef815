// Stand-in for the game executable of the sample release (not a real game): when started it
// appends a line to played.log beside itself, naming the time and the working folder, and exits.
using System;
using System.IO;

static class StandInGame
{
    static void Main(string[] args)
    {
        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "played.log"),
            "started " + DateTime.Now.ToString("s") + " in " + Environment.CurrentDirectory + Environment.NewLine);
    }
}
