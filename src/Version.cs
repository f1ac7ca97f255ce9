/*
 * Defines the program's version strings and a parsed, comparable form of the assembly version.
 */
using System;

namespace Win7BootUpdater
{
    static class Version
    {
        public const string
            Asm = "0.0.1.2",
            Full = "0.0.1.2",
            Desc = "v0 Beta 2";

        /// <summary>
        /// Asm must parse as dotted numbers, or this type's initialization throws.
        /// </summary>
        public static readonly System.Version Ver = new System.Version(Asm);
    }
}
