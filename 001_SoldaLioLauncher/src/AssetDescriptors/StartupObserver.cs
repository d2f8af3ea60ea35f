/*
 * Decides whether a client process has started and stayed alive, from repeated polls that pass the
 * elapsed time and the set of live process identities. Each identity pairs a process id with a
 * start time, so an id reused by a new process with a new start time counts as a new client.
 * Evaluate must get non-decreasing elapsed values, and between calls it keeps the time at which
 * each still-live identity was first seen. It returns Stable once any identity has lived for the
 * stable duration, TimedOut once none still can, and Waiting otherwise.
 */
using System.Collections.Generic;
using System.Linq;
using SoldaLio.Launcher.Services;

namespace AssetDescriptors
{
    internal readonly struct ClientSnapshot : IEquatable<ClientSnapshot>
    {
        public ClientSnapshot(int ProcessId, long StartTimeTicks)
        {
            this.ProcessId = ProcessId;
            this.StartTimeTicks = StartTimeTicks;
        }

        public int ProcessId { get; init; }
        public long StartTimeTicks { get; init; }

        public override string ToString()
        {
            return $"StartupClientIdentity {{ ProcessId = {ProcessId}, StartTimeTicks = {StartTimeTicks} }}";
        }

        public static bool operator ==(ClientSnapshot left, ClientSnapshot right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(ClientSnapshot left, ClientSnapshot right)
        {
            return !(left == right);
        }

        public override int GetHashCode()
        {
            // Scales the id hash by a fixed constant before adding the tick hash, so swapping the
            // two values usually gives a different hash.
            return EqualityComparer<int>.Default.GetHashCode(ProcessId) * -1521134295 +
                   EqualityComparer<long>.Default.GetHashCode(StartTimeTicks);
        }

        public override bool Equals(object? obj)
        {
            return obj is ClientSnapshot other && Equals(other);
        }

        public bool Equals(ClientSnapshot other)
        {
            return ProcessId == other.ProcessId && StartTimeTicks == other.StartTimeTicks;
        }

        public void Deconstruct(out int ProcessId, out long StartTimeTicks)
        {
            ProcessId = this.ProcessId;
            StartTimeTicks = this.StartTimeTicks;
        }
    }

    internal sealed class StartupObserver
    {
        private readonly TimeSpan _appearanceTimeout;
        private readonly TimeSpan _stableDuration;
        /// <summary>
        /// Maps each identity live at the last call to the elapsed time it first appeared; a
        /// vanished identity is dropped, so if it comes back its clock restarts.
        /// </summary>
        private readonly Dictionary<ClientSnapshot, TimeSpan> _observed = new();
        private TimeSpan _lastElapsed;

        internal StartupObserver(TimeSpan appearanceTimeout, TimeSpan stableDuration)
        {
            // Accepted ranges are a timeout in (0, 1 min] and a stable duration in (0, 30 s].
            if (appearanceTimeout <= TimeSpan.Zero || appearanceTimeout > TimeSpan.FromMinutes(1))
            {
                throw new ArgumentOutOfRangeException(nameof(appearanceTimeout));
            }

            if (stableDuration <= TimeSpan.Zero || stableDuration > TimeSpan.FromSeconds(30))
            {
                throw new ArgumentOutOfRangeException(nameof(stableDuration));
            }

            _appearanceTimeout = appearanceTimeout;
            _stableDuration = stableDuration;
        }

        internal ClientStartupState Evaluate(TimeSpan elapsed, IReadOnlyCollection<ClientSnapshot> live)
        {
            if (elapsed < _lastElapsed)
            {
                throw new ArgumentOutOfRangeException(nameof(elapsed));
            }

            _lastElapsed = elapsed;
            // A hard cap with 500 ms of slack that ignores the live set, e.g. a 10 s timeout and 3
            // s stable duration give TimedOut after 13.5 s.
            if (elapsed > _appearanceTimeout + _stableDuration + TimeSpan.FromMilliseconds(500))
            {
                return ClientStartupState.TimedOut;
            }

            var liveSet = live.ToHashSet();
            // Iterates over a copy of the keys because removing entries while enumerating the
            // dictionary's own Keys would throw.
            foreach (var identity in _observed.Keys.ToArray())
            {
                if (!liveSet.Contains(identity))
                {
                    _observed.Remove(identity);
                }
            }

            foreach (var identity in liveSet)
            {
                if (!_observed.TryGetValue(identity, out var firstSeen))
                {
                    // A process first seen after the appearance timeout is never tracked, so it
                    // can never become stable.
                    if (elapsed > _appearanceTimeout)
                    {
                        continue;
                    }

                    _observed.Add(identity, elapsed);
                    firstSeen = elapsed;
                }

                // The comparison uses >=, so an identity first seen at 2 s with a 3 s stable
                // duration is Stable at exactly 5 s.
                if (elapsed - firstSeen >= _stableDuration)
                {
                    return ClientStartupState.Stable;
                }
            }

            // Any identity seen by the timeout and still live would have returned Stable above, so
            // none can succeed now; past the timeout with nothing tracked, no new arrival is
            // accepted either.
            if (elapsed >= _appearanceTimeout + _stableDuration ||
                (elapsed > _appearanceTimeout && _observed.Count == 0))
            {
                return ClientStartupState.TimedOut;
            }

            return ClientStartupState.Waiting;
        }
    }

    internal enum ClientStartupState
    {
        Waiting,
        Stable,
        TimedOut
    }
}
