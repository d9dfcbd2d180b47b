/*
 * Empty public class with no members; it holds no state or behavior.
 */
namespace Syvonia.Agent.Shared;

public class SharedMarker
{

}
