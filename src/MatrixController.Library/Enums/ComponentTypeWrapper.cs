/*
 * Wraps a ComponentType value so that ToString gives display text. The five named values map to
 * fixed words, and every other value falls back to the enum's own text.
 */
namespace MatrixController.Library.Enums
{
    /// <summary>
    /// Display text of a component type
    /// </summary>
    public class ComponentTypeWrapper
    {
        private ComponentType _componentType;

        public ComponentTypeWrapper(ComponentType componentType)
        {
            _componentType = componentType;
        }

        public override string ToString()
        {
            switch (_componentType)
            {
                case ComponentType.ALL: return "All";
                case ComponentType.WINSERVICE: return "Windows Service";
                case ComponentType.WEBSERVICE: return "Web Service";
                case ComponentType.APPLICATION: return "Application";
                case ComponentType.WEBAPPLICATION: return "Web Application";
                // A value with no case, including a number cast to the enum that has no member,
                // shows as Enum.ToString gives it: the member name or the bare number.
                default: return _componentType.ToString();
            }
        }
    }
}
