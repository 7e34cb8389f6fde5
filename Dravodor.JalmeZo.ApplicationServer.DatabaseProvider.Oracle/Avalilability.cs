/*
 * Records in a synchronized static flag that Ensure has already run; later calls return at once,
 * and Ensure does no other work.
 */
using System;
using System.Runtime.CompilerServices;

namespace Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.Oracle
{
    public static class Avalilability
    {
        static Boolean g_Ensured = false;

        /// <summary>Ensure Installed
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Ensure()
        {
            if (g_Ensured) return;

            g_Ensured = true;
        }
    }
}
