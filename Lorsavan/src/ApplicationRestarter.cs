/*
 * Static entry point that forwards every restart call to one shared ProcessRestarter instance.
 */
using Lorsavan.Internal;

namespace Lorsavan
{
    public static class ApplicationRestarter
    {
        private static readonly IApplicationRestarter m_restarter = new ProcessRestarter();

        public static void Restart()
        {
            m_restarter?.Restart();
        }
    }
}
