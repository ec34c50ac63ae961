/*
 * Contract for panels that load a configuration and return the edited one.
 */
using QUANETIX.Objects;

namespace QUANETIX.Controls
{
    public interface IConfigControl
    {
        void LoadConfig(PRM9Config config, PRM9ServiceCalib serviceCalib);

        PRM9Config GetConfig();
    }
}
