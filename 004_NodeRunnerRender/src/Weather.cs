namespace NodeRunner.Render
{
    public enum Weather
    {
        /// <summary>
        /// Ten weather kinds with implicit values 0 (ExtraSunny) to 9 (Snow).
        /// </summary>
        ExtraSunny,
        Clear,
        Clouds,
        Clearing,
        Overcast,
        Smog,
        Foggy,
        Rain,
        Thunder,
        Snow
    }
}
