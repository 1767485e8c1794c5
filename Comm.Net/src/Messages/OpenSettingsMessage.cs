/*
 * Empty marker type that carries no data, so only its type tells recipients anything.
 */
namespace Comm.Net.Messages;

public class OpenSettingsMessage
{
  
}
