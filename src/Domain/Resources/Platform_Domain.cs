namespace Brimerel.MIP.Platform.Domain.Resources
{
    /// <summary>
    /// The domain's texts.
    /// </summary>
    public static class Platform_Domain
    {
        /// <summary>
        /// {0} the plate's name, {1} its number counted from 1, {2} the number of plates.
        /// </summary>
        public static string ChangePlateMessage => "Change the plate: insert {0}, plate {1} of {2}.";

        public static string RunLogMsgTxtConnectionLost => "The connection to the instrument was lost.";
    }
}
