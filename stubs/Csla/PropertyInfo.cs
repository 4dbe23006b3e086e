// Stand-in for CSLA .NET, written from the callers in src/.
namespace Csla
{
    /// <summary>A registered (managed) property of a business object.</summary>
    public class PropertyInfo<T>
    {
        public PropertyInfo(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
