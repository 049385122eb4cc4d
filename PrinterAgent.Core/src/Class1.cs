/*
 * An empty public class with no members or behaviour.
 */
namespace PrinterAgent.Core;

public class Class1
{
}
