/*
 * Holds incoming link strings in a queue until a receiver registers, then hands that backlog to
 * the receiver in arrival order. Links that arrive after that go straight to the receiver.
 */
using System;
using System.Collections.Generic;

namespace HipaaTranslator.App.Services.Api;

public static class DeepLinkBridge
{
    private static readonly object Sync = new();
    private static readonly Queue<string> Pending = new();
    private static Action<string>? _receiver;

    public static void RegisterReceiver(Action<string>? receiver)
    {
        List<string> toFlush;
        lock (Sync)
        {
            _receiver = receiver;
            // The queue is copied and cleared under the lock, and the receiver is called after the
            // lock is released.
            toFlush = [..Pending];
            Pending.Clear();
        }

        foreach (var uri in toFlush)
        {
            _receiver!.Invoke(uri);
        }
    }

    public static void Handle(string uri)
    {
        Action<string>? receiver;
        lock (Sync)
        {
            receiver = _receiver;
            if (receiver is null)
            {
                Pending.Enqueue(uri);
                return;
            }
        }

        receiver(uri);
    }
}
