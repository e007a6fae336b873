using System;
using System.IO;
using CG;
using UnityEngine;
using Xunit;

// The tests share the plug-in's static state and the console that it logs to.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The plug-in loaded once, as BepInEx loads it, and the example's Striker spawned through the
// game's pool, with what each logged.
static class Loaded
{
    public static readonly string LoadLog = Log(() => Host.LoadPlugin());
    public static readonly GameObject StrikerPrefab = Host.BuildStriker();
    public static GameObject Striker;
    public static readonly string SpawnLog = Log(() => Striker = CustomObjectPool.Instantiate(StrikerPrefab));

    public static string Log(Action action)
    {
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }
        return log.ToString();
    }

    public static void Near(Vector3 expected, Vector3 actual)
    {
        for (int i = 0; i < 3; i++)
            Assert.Equal(expected[i], actual[i], 3);
    }
}
