/// <summary>
/// Gives a reproducible sequence from an integer seed. NextFloat advances the state and maps the
/// mixed bits to a value from 0 up to just below 1, and State exposes the current state. NextInt
/// returns min up to max-1 when max is greater than min, and Chance is true when the next float is
/// below the given probability.
/// </summary>
public class SeededRandom
{
    private uint _state;

    public SeededRandom(int seed)
    {
        _state = unchecked((uint)seed);
    }

    public uint State => _state;

    public float NextFloat()
    {
        unchecked
        {
            uint t = _state += 0x6D2B79F5;
            uint r = (t ^ (t >> 15)) * (t | 1);
            r ^= r + ((r ^ (r >> 7)) * (r | 61));
            _state = t;
            return System.Math.Min(r / 4294967296f, 0.99999994f); // верхние значения r округляются до 1f
        }
    }

    public int NextInt(int min, int max)
    {
        return min + (int)(NextFloat() * (max - min));
    }

    public bool Chance(float probability)
    {
        return NextFloat() < probability;
    }
}
