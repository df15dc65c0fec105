using System;
using System.Collections;

namespace PeldaRex;

// Enveloppe une coroutine du jeu pour pouvoir l'arrêter : de l'extérieur (Done), ou avant une étape quand la condition est vraie.
internal sealed class StoppableRoutine : IEnumerator
{
    private readonly IEnumerator _inner;
    private readonly Func<bool> _stopBefore;
    private readonly Action _onStopped;
    internal bool Done;

    internal StoppableRoutine(IEnumerator inner, Func<bool> stopBefore, Action onStopped)
    {
        _inner = inner;
        _stopBefore = stopBefore;
        _onStopped = onStopped;
    }

    public object Current => _inner.Current;

    public void Reset() => _inner.Reset();

    /// <summary>
    /// Once Done is set, every later call returns false and the wrapped routine is not advanced. A
    /// stop condition that throws counts as keep going. onStopped runs at most once, because Done
    /// is set before it.
    /// </summary>
    public bool MoveNext()
    {
        if (Done) return false;
        bool stop = false;
        try { stop = _stopBefore != null && _stopBefore(); }
        catch (Exception) { }
        if (stop)
        {
            Done = true;
            try { _onStopped?.Invoke(); }
            catch (Exception) { }
            return false;
        }
        return _inner.MoveNext();
    }
}
