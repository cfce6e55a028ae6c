using NorleRio;

namespace GarmeZo
{
    /// <summary>
    /// The one message log that every class writes to.
    /// </summary>
    static class Global
    {
        public static MessLog messLog = new MessLog("GarmeZo");
    }
}
