// Stand-in for Jotunn's ConfigurationManagerAttributes: tags on a setting's description; IsAdminOnly marks a setting the server owns.
namespace Jotunn
{
    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;

        public int? Order;
    }
}
