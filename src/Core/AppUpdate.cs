/*
 * Holds one pending program update: identifier, current and available versions, and source.
 */
using System;

namespace Cylelix.Core
{
    public sealed class AppUpdate
    {
        public string Name, Id, Version, Available, Source;
    }
}
