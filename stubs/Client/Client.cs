/*
 * Stand-in for the game client WelvoRio-OpenGL.exe: it renders nothing, and only records that it
 * started by writing client-started.txt, with the time, into its working directory.
 */
using System;
using System.IO;

static class Client
{
    static void Main() => File.WriteAllText("client-started.txt", DateTime.Now.ToString("o"));
}
