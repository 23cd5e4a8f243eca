namespace TaskRecorder.Shared.Helpers;

public static class ByteHelpers
{
    /// <summary>
    /// Bit 0 is least significant, so 0b0100.GetBitValue(2) is true.
    /// </summary>
    public static bool GetBitValue(this byte value, int bitNumber)
    {
        return (value & (1 << bitNumber)) != 0;
    }    

   
}
