/*
 * Names the servers the launcher can target; Program accepts exactly these names as its first
 * argument.
 */
namespace Launcher
{
    public enum ServerType
    {
        None,
        QA,
        PreProd,
        Slots,
        Prod
    }
}
