// Stand-in for the engine's player: it builds, in code, the plain objects that the game's scene
// would hold (blank placeholders, no art), then runs the stand-in engine's frame loop with the
// command line until Application.Quit. `-input FILE` feeds scripted keys, axes, clicks and typing
// in place of a keyboard and mouse, and writes what OnGUI drew in place of a monitor.
using System;
using UnityEngine;

namespace Player
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Scene.Build();
            int at = Array.IndexOf(args, "-input");
            var script = at >= 0 && at + 1 < args.Length ? new InputScript(args[at + 1]) : null;
            PlayerLoop.Run(script == null ? null : script.BeforeFrame);
        }
    }
}
