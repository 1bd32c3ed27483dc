/*
 * Declares an empty public class in the core namespace.
 */
namespace PellaNia.Core;

public class Class1
{
}
