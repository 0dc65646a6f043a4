/*
 * States of the embedded database; IsUp and IsDown are aliases of OK and Stopped.
 */
namespace Privobex.Otter.Data.Embedded;

public enum EmbeddedDatabaseStatus
{
    OK, Stopped, Error,
    IsUp = OK,
    IsDown = Stopped
}
