namespace Anviz
{
    /// <summary>
    /// Status that AvzGetImage hands back: Absent while no finger is on the sensor.
    /// </summary>
    enum Finger : ushort
    {
        Absent = 0,
    }
}
