namespace WelveLia.Domain.Core.Licensing.Enums
{
    public enum ProductType
    {
        /// <summary>
        /// None is 0, the default of an unset field. Real products start at 1.
        /// </summary>
        None = 0,

        /// <summary>
        /// Process.Studio
        /// </summary>
        PS = 1,

        /// <summary>
        /// Task.Recorder
        /// </summary>
        TM = 2,

        /// <summary>
        /// Process.Mining
        /// </summary>
        PM = 3
    }
}
