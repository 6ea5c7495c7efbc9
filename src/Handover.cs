using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Kitbag
{
    // What the last handover did: how many chests were asked, taken over,
    // refused, or never answered.
    internal sealed class HandoverResult
    {
        public int Asked;
        public int TookOver;
        public int Refused;
        public int NoAnswer;
    }

    // Chests owned by another client. Each one that has an owner is asked
    // through RPC_RequestStack; the answer is picked up by OnResponse.
    internal static class Handover
    {
        private enum State { Waiting, Granted, Refused }

        private sealed class Request
        {
            public State State;
            public float Sent;
        }

        private static readonly Dictionary<Container, Request> Requests = new Dictionary<Container, Request>();

        // How long to wait for answers.
        private const float Timeout = 3f;
        /// <summary>
        /// Unanswered requests are dropped from Requests after 60 seconds so late replies no longer
        /// count as Kitbag's.
        /// </summary>
        private const float Forget = 60f;

        public static bool Busy { get; private set; }

        // The reply: a container that isn't in here is the game's business and
        // is left alone.
        public static bool OnResponse(Container container, bool granted)
        {
            // A reply for a chest not asked about, or already answered, returns false so the game
            // handles it normally.
            if (!Requests.TryGetValue(container, out var request)) return false;
            Requests.Remove(container);
            request.State = granted ? State.Granted : State.Refused;
            return true;
        }

        // Asks for each of the chests, waits until each has answered or the
        // time is up, then says what happened.
        public static IEnumerator Ask(List<Container> chests, Action<HandoverResult> done)
        {
            var result = new HandoverResult { Asked = chests.Count };
            // The finally block resets Busy even if the coroutine is stopped early, since stopping
            // disposes the iterator.
            Busy = true;
            try
            {
                Prune();
                var playerId = Game.instance.GetPlayerProfile().GetPlayerID();
                var sent = Time.time;
                var asked = new Dictionary<Container, Request>();
                foreach (var container in chests)
                {
                    var request = new Request { Sent = sent };
                    asked[container] = request;

                    // Nobody owns this one, so there is no answer coming.
                    if (!container.m_nview.GetZDO().HasOwner()) continue;

                    Requests[container] = request;
                    container.m_nview.InvokeRPC("RPC_RequestStack", playerId);
                }

                while (Time.time < sent + Timeout && !asked.All(a => Settled(a.Key, a.Value))) yield return null;

                foreach (var pair in asked)
                {
                    var chest = pair.Key;
                    var request = pair.Value;
                    if (chest != null && request.State == State.Refused) result.Refused++;
                    else if (chest != null && request.State == State.Granted && ChestRegistry.Owned(chest))
                    {
                        // Load reads the chest's contents from its ZDO now that this client owns
                        // it.
                        chest.Load();
                        result.TookOver++;
                    }
                    else result.NoAnswer++;
                }
            }
            finally { Busy = false; }
            done(result);
        }

        private static bool Settled(Container chest, Request request)
        {
            // A chest destroyed mid-wait counts as settled so the loop doesn't wait the full
            // timeout for it.
            if (chest == null || request.State == State.Refused) return true;
            return request.State == State.Granted && ChestRegistry.Owned(chest);
        }

        private static void Prune()
        {
            var now = Time.time;
            foreach (var chest in Requests.Keys.ToList())
                if (chest == null || now - Requests[chest].Sent > Forget) Requests.Remove(chest);
        }
    }
}
