/*
 * Abstract base class that requires each subclass to implement a parameterless Execute method
 * returning nothing.
 */
namespace SQLDocumentationX
{
    internal abstract class FormatterBase
    {
        public abstract void Execute();
    }
}
