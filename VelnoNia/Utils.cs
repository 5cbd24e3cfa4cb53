/*
 * Holds the shared static logger, which must be assigned before any tracing.
 */
namespace VelnoNia
{
    public class Utils
    {
        public static Logger logger;

        public Utils()
        {
        }
    }
}
