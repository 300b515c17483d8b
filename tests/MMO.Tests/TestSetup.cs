using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

// The engine is global state: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MMO.Tests
{
    /// <summary>Each test gets a fresh engine, no toasts left over, and its own temporary PERSISTENT_DATA_PATH.</summary>
    public abstract class GameTest : IDisposable
    {
        protected readonly string DataPath;

        protected GameTest()
        {
            DataPath = Path.Combine(Path.GetTempPath(), "mmo-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataPath);
            Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", DataPath);
            EngineHost.Reset();
            // Statics that a fresh process would start without: queued toasts.
            ((Queue<string>)typeof(MMO.UI.BattleRewardHUD).GetField("pendingMessages", BindingFlags.NonPublic | BindingFlags.Static)
                .GetValue(null)).Clear();
        }

        public virtual void Dispose()
        {
            EngineHost.Reset();
            try { Directory.Delete(DataPath, true); } catch (IOException) { }
        }
    }
}
