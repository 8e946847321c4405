using System.ComponentModel;

namespace Pelrevio.Core.Enums
{
    public static class AccountTypeExtensions
    {
        public static string Description(this AccountType option)
        {
            var fieldInfo = option.GetType().GetField(option.ToString());
            if (fieldInfo == null)
            {
                return option.ToString();
            }
            var option1 = (DescriptionAttribute[])fieldInfo.GetCustomAttributes(typeof(DescriptionAttribute), false);
            if (option1.Length > 0)
            {
                return option1[0].Description;
            }
            else
            {
                return option.ToString();
            }
        }
    }
}
