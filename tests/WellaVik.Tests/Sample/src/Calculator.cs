/*
 * Adds and divides integers; division truncates toward zero.
 */
namespace Sample
{
    public class Calculator
    {
        public int Add(int a, int b)
        {
            return a + b;
        }

        public int Divide(int a, int b)
        {
            return a / b;
        }
    }
}
