// Stand-in for TalkBible's setup program, which is an outside installer and is not rebuilt here.
// It only writes the arguments it was started with to installer-args.txt beside itself, and ends.
using System;
using System.IO;

static class Program
{
    static void Main(string[] args) =>
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installer-args.txt"),
            string.Join(" ", args));
}
