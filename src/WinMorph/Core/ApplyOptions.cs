namespace WinMorph.Core
{
    /// <summary>What the apply passes do for one look.</summary>
    public sealed class ApplyOptions
    {
        /// <summary>The live desktop over the still picture ("scene:&lt;id&gt;"); "" = the still picture only.</summary>
        public string LiveSpec = "";

        public static ApplyOptions For(Preset p)
        {
            return new ApplyOptions { LiveSpec = p.Live != null ? "scene:" + p.Live : "" };
        }
    }
}
