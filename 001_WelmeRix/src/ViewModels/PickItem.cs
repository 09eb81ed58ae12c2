/*
 * Pairs a display label with the value it stands for in a pick list.
 */
namespace WelmeRix.ViewModels
{
    internal class PickItem<T>
    {
        public PickItem(string description, T value)
        {
            this.Description = description;
            this.Value = value;
        }

        public string Description { get; set; }
        public T Value { get; set; }
    }
}
