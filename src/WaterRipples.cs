namespace DorroRa
{
    public static class WaterRipples
    {
        public static bool Enabled;
    }
}
