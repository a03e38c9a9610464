// The start: builds the scene, then runs the commands read from standard input, one a line,
// until the input ends or the game quits.
using System;
using System.Text;
using System.Threading;
using UnityEngine;

namespace WeldeRia.Example
{
    public static class Program
    {
        public static void Main()
        {
            Console.OutputEncoding = Encoding.UTF8;
            // Awaited game code continues on the frame loop, also when a command starts it.
            SynchronizationContext.SetSynchronizationContext(Engine.Context);
            Scene scene = Scene.Build();
            var commands = new Commands(scene, Console.Out);
            // As the engine does, the first frame runs before anything is on the screen.
            Engine.Step();
            string line;
            while (!Engine.QuitRequested && (line = Console.ReadLine()) != null)
                commands.Run(line);
            PlayerPrefs.Save();
        }
    }
}
