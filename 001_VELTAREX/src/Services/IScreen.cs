/*
 * Declares a single read-only String property named Version for implementers to supply.
 */
using System;

namespace VELTAREX.Services
{
    public interface IScreen
    {

        String Version { get; }

    }
}
