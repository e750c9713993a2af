/*
 * Declares an internal class with no state and an empty constructor.
 */
namespace PTLConnector
{
    class PtlMessageHandle
    {
        public PtlMessageHandle()
        {
        }
    }
}
