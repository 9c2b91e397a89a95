/*
 * Passes the arguments and console streams to AppHost and returns its exit code.
 */
using System;
using RennoRex.App.Cli;

internal class Program
{
    private static int Main(string[] args)
    {
        return AppHost.Run(args, Console.Out, Console.Error);
    }
}
