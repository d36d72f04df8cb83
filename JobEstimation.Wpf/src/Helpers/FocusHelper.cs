using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;


namespace JobEstimation.Wpf.Helpers
{
    /// <summary>
    /// If bindings have been set to UpdateSourceTrigger=Explicit,
    /// the binding becomes stale because the value does not update until you 
    /// use FocusHelper.Flush() to update it.
    /// </summary>
    public static class FocusHelper
    {
        /// <summary>
        /// This method tells the current control to update any bindings that would otherwise
        /// be stale because they are bound to UpdateSourceTrigger=Explicit. This method is called
        /// when navigating to any new screen away from the current one so that the values of
        /// the controls can be written to the current object through its binding.
        /// </summary>
        public static void Flush()
        {
            // Only a focused TextBox is flushed; bindings on other focused controls, or on text
            // boxes not holding focus, stay stale.
            var focusedControl = Keyboard.FocusedElement;

            if (focusedControl is TextBox textBox)
            {
                var be = textBox.GetBindingExpression(TextBox.TextProperty);
                // The focused TextBox may have no binding on Text, in which case the expression is
                // null and nothing is written.
                be?.UpdateSource();
            }
        }
    }
}
