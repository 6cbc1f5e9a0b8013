// Runs the example scene in the terminal, about 30 frames a second, until Ctrl+C.
using System;
using System.Threading;
using UnityEngine;

namespace CalbeTo.Example {
    public static class Program {
        public static void Main(string[] args) {
            // With no argument, the working directory serves as the data folder, which is where
            // the console's history file is read and written.
            Application.dataPath = args.Length > 0 ? args[0] : Environment.CurrentDirectory;
            // Ctrl+C then arrives as an ordinary key read below instead of ending the process, so
            // the scene can be destroyed before exit.
            Console.TreatControlCAsInput = true;

            var scene = new Scene();
            string shown = null;
            while (true) {
                // Every key pressed since the last frame is reported before the frame runs, so
                // Input.GetKeyDown sees it during that frame.
                while (Console.KeyAvailable) {
                    ConsoleKeyInfo key = Console.ReadKey(true);
                    if (key.Key == ConsoleKey.C && key.Modifiers.HasFlag(ConsoleModifiers.Control)) {
                        // Destroying runs OnDestroy, which saves the history.
                        scene.Destroy();
                        return;
                    }
                    scene.Key(key);
                }

                FrameLoop.RunFrame();

                // Timed under a custom name, so the redraw appears in the overlay's custom
                // timings, averaged like any other record.
                DebugData.StartRecord("Redraw");
                string screen = scene.Screen();
                // Clears and rewrites the terminal only when the text changed since the last draw.
                if (screen != shown) {
                    Console.Clear();
                    Console.Write(screen);
                    shown = screen;
                }
                DebugData.EndRecord("Redraw");

                Thread.Sleep(33);
            }
        }
    }
}
