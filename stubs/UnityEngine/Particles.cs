// A plain stand-in for Unity's ParticleSystem and its modules, curves and gradients: no particle is
// simulated; the system holds its settings and whether it plays and emits.
using System;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1,
    }

    public enum ParticleSystemScalingMode
    {
        Hierarchy = 0,
        Local = 1,
        Shape = 2,
    }

    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1,
        Custom = 2,
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Hemisphere = 2,
        Cone = 4,
        Box = 5,
    }

    public enum ParticleSystemCurveMode
    {
        Constant = 0,
        TwoConstants = 3,
    }

    public enum ParticleSystemGradientMode
    {
        Color = 0,
        Gradient = 1,
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    [Serializable]
    public sealed class Gradient
    {
        /// <summary>
        /// These key arrays are public fields in this stub, so changing an element of an array read
        /// from them changes the gradient; in Unity colorKeys and alphaKeys are properties whose
        /// getters return copies.
        /// </summary>
        public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };

        public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = (GradientColorKey[])colorKeys.Clone();
            this.alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
        }

        /// <summary>The colour at a time in 0..1, blending linearly between the keys.</summary>
        public Color Evaluate(float time)
        {
            Color colour = Blend(colorKeys, time, key => key.time, key => key.color, (a, b, t) => Color.Lerp(a, b, t), Color.white);
            colour.a = Blend(alphaKeys, time, key => key.time, key => key.alpha, Mathf.Lerp, 1f);
            return colour;
        }

        private static T Blend<TKey, T>(TKey[] keys, float time, Func<TKey, float> at, Func<TKey, T> value, Func<T, T, float, T> lerp, T none)
        {
            if (keys == null || keys.Length == 0)
            {
                return none;
            }

            if (time <= at(keys[0]))
            {
                return value(keys[0]);
            }

            for (int i = 1; i < keys.Length; i++)
            {
                if (time <= at(keys[i]))
                {
                    float span = at(keys[i]) - at(keys[i - 1]);
                    return lerp(value(keys[i - 1]), value(keys[i]), span > 0f ? (time - at(keys[i - 1])) / span : 1f);
                }
            }

            return value(keys[keys.Length - 1]);
        }
    }

    [Serializable]
    public sealed class ParticleSystemState
    {
        public bool loop = true;
        public float duration = 5f;
        public ParticleSystem.MinMaxCurve startLifetime = 5f;
        public ParticleSystem.MinMaxCurve startSpeed = 5f;
        public ParticleSystem.MinMaxCurve startSize = 1f;
        public ParticleSystem.MinMaxGradient startColor = Color.white;
        public ParticleSystem.MinMaxCurve gravityModifier = 0f;
        public ParticleSystemSimulationSpace simulationSpace;
        public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
        public int maxParticles = 1000;
        public bool emissionEnabled = true;
        public ParticleSystem.MinMaxCurve rateOverTime = 10f;
        public ParticleSystem.MinMaxCurve rateOverDistance = 0f;
        public ParticleSystem.Burst[] bursts = new ParticleSystem.Burst[0];
        public bool shapeEnabled = true;
        public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        public float radius = 1f;
        public bool colorOverLifetimeEnabled;
        public ParticleSystem.MinMaxGradient colorOverLifetime = Color.white;
    }

    public sealed class ParticleSystem : Component
    {
        private ParticleSystemState _state = new ParticleSystemState();

        private bool _playing = true;

        private bool _emitting = true;

        public bool isPlaying => _playing;

        public bool isEmitting => _emitting;

        public MainModule main => new MainModule(_state);

        public EmissionModule emission => new EmissionModule(_state);

        public ShapeModule shape => new ShapeModule(_state);

        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(_state);

        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem system in Systems(withChildren))
            {
                system._playing = true;
                system._emitting = true;
            }
        }

        /// <summary>Stops emitting; clearing also ends the particles already out, so the system no longer plays.</summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            // With StopEmitting, isPlaying stays true here for good, since no particle is
            // simulated; in Unity it turns false once the particles already out have died.
            foreach (ParticleSystem system in Systems(withChildren))
            {
                system._emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                {
                    system._playing = false;
                }
            }
        }

        private ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin;
            public float constantMax;

            public MinMaxCurve(float constant)
            {
                mode = ParticleSystemCurveMode.Constant;
                constantMin = constant;
                constantMax = constant;
            }

            public MinMaxCurve(float min, float max)
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                constantMin = min;
                constantMax = max;
            }

            public float constant => constantMax;

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color;
            public Gradient gradient;

            public MinMaxGradient(Color color)
            {
                mode = ParticleSystemGradientMode.Color;
                this.color = color;
                gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                mode = ParticleSystemGradientMode.Gradient;
                color = Color.white;
                this.gradient = gradient;
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);

            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        [Serializable]
        public struct Burst
        {
            public float time;
            public MinMaxCurve count;

            public Burst(float time, float count)
            {
                this.time = time;
                this.count = count;
            }
        }

        public struct MainModule
        {
            private readonly ParticleSystemState _state;

            internal MainModule(ParticleSystemState state)
            {
                _state = state;
            }

            public bool loop { get => _state.loop; set => _state.loop = value; }

            public float duration { get => _state.duration; set => _state.duration = value; }

            public MinMaxCurve startLifetime { get => _state.startLifetime; set => _state.startLifetime = value; }

            public MinMaxCurve startSpeed { get => _state.startSpeed; set => _state.startSpeed = value; }

            public MinMaxCurve startSize { get => _state.startSize; set => _state.startSize = value; }

            public MinMaxGradient startColor { get => _state.startColor; set => _state.startColor = value; }

            public MinMaxCurve gravityModifier { get => _state.gravityModifier; set => _state.gravityModifier = value; }

            public ParticleSystemSimulationSpace simulationSpace { get => _state.simulationSpace; set => _state.simulationSpace = value; }

            public ParticleSystemScalingMode scalingMode { get => _state.scalingMode; set => _state.scalingMode = value; }

            public int maxParticles { get => _state.maxParticles; set => _state.maxParticles = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystemState _state;

            internal EmissionModule(ParticleSystemState state)
            {
                _state = state;
            }

            public bool enabled { get => _state.emissionEnabled; set => _state.emissionEnabled = value; }

            public MinMaxCurve rateOverTime { get => _state.rateOverTime; set => _state.rateOverTime = value; }

            public MinMaxCurve rateOverDistance { get => _state.rateOverDistance; set => _state.rateOverDistance = value; }

            public void SetBursts(Burst[] bursts) => _state.bursts = (Burst[])bursts.Clone();
        }

        public struct ShapeModule
        {
            private readonly ParticleSystemState _state;

            internal ShapeModule(ParticleSystemState state)
            {
                _state = state;
            }

            public bool enabled { get => _state.shapeEnabled; set => _state.shapeEnabled = value; }

            public ParticleSystemShapeType shapeType { get => _state.shapeType; set => _state.shapeType = value; }

            public float radius { get => _state.radius; set => _state.radius = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystemState _state;

            internal ColorOverLifetimeModule(ParticleSystemState state)
            {
                _state = state;
            }

            public bool enabled { get => _state.colorOverLifetimeEnabled; set => _state.colorOverLifetimeEnabled = value; }

            public MinMaxGradient color { get => _state.colorOverLifetime; set => _state.colorOverLifetime = value; }
        }
    }
}
