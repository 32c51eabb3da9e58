namespace GARVIDEX.TSV.DataTransferObjects
{
    /// <summary>
    /// Keys of the RAM-5000 keypad; each value is the character a coil number spells it with, so
    /// "A1" presses A and then One.
    /// </summary>
    public enum KeyCode
    {
        A = 'A',
        B = 'B',
        C = 'C',
        D = 'D',
        E = 'E',
        F = 'F',
        G = 'G',
        H = 'H',
        I = 'I',
        J = 'J',
        Zero = '0',
        One = '1',
        Two = '2',
        Three = '3',
        Four = '4',
        Five = '5',
        Six = '6',
        Seven = '7',
        Eight = '8',
        Nine = '9',
    }
}
