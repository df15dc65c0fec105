// Stand-in for the Unity engine (not Unity itself): ParticleSystem as state only (no particle is
// simulated): playing or not, the main module's stop action, and the sub-emitters module. As in
// Unity, the modules are handles onto their system, and a sub-emitter may not use a stop action.
using System;

namespace UnityEngine
{
    public enum ParticleSystemStopAction { None = 0, Disable = 1, Destroy = 2, Callback = 3 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSubEmitterType { Birth = 0, Collision = 1, Death = 2, Trigger = 3, Manual = 4 }
    [Flags]
    public enum ParticleSystemSubEmitterProperties { InheritNothing = 0, InheritEverything = 31, InheritColor = 1, InheritSize = 2, InheritRotation = 4, InheritLifetime = 8, InheritDuration = 16 }

    public partial class ParticleSystem : Component
    {
        private bool _playing;
        private ParticleSystemStopAction _stopAction;
        private bool _subEmittersEnabled;
        // Replaced, not changed in place, so a copy made by Instantiate is separate.
        private ParticleSystem[] _subEmitters = new ParticleSystem[0];

        public MainModule main => new MainModule(this);
        public SubEmittersModule subEmitters => new SubEmittersModule(this);

        public bool isPlaying => _playing;

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                ps._playing = true;
                if (!ps._subEmittersEnabled) continue;
                foreach (ParticleSystem sub in ps._subEmitters)
                {
                    if (sub != null && sub._stopAction != ParticleSystemStopAction.None)
                        Debug.LogWarning("Sub-emitters may not use stop actions.", sub);
                }
            }
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            // stopBehavior is ignored and no stop action runs here. In Unity the main module's
            // stop action takes effect once the system has stopped and its particles are gone.
            foreach (ParticleSystem ps in Systems(withChildren)) ps._playing = false;
        }

        private ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public struct MainModule
        {
            private readonly ParticleSystem _system;
            internal MainModule(ParticleSystem system) { _system = system; }

            public ParticleSystemStopAction stopAction
            {
                get => _system._stopAction;
                set => _system._stopAction = value;
            }
        }

        public struct SubEmittersModule
        {
            private readonly ParticleSystem _system;
            internal SubEmittersModule(ParticleSystem system) { _system = system; }

            public bool enabled
            {
                get => _system._subEmittersEnabled;
                set => _system._subEmittersEnabled = value;
            }
            public int subEmittersCount => _system._subEmitters.Length;

            public ParticleSystem GetSubEmitterSystem(int index)
            {
                if (index < 0 || index >= _system._subEmitters.Length) throw new ArgumentOutOfRangeException(nameof(index));
                return _system._subEmitters[index];
            }

            public void AddSubEmitter(ParticleSystem subEmitter, ParticleSystemSubEmitterType type, ParticleSystemSubEmitterProperties properties)
            {
                // The type and properties are dropped here, while Unity keeps both for each
                // sub-emitter.
                var subs = new ParticleSystem[_system._subEmitters.Length + 1];
                _system._subEmitters.CopyTo(subs, 0);
                subs[subs.Length - 1] = subEmitter;
                _system._subEmitters = subs;
            }
        }
    }
}
