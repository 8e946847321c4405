/*
 * Turns an AccountType value into display text: the Description of its DescriptionAttribute, or
 * else its name. A value with no matching field, such as an undefined number like 7, falls back to
 * ToString and gives "7".
 */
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
            var attributes = (DescriptionAttribute[])fieldInfo.GetCustomAttributes(typeof(DescriptionAttribute), false);
            if (attributes.Length > 0)
            {
                return attributes[0].Description;
            }
            else
            {
                return option.ToString();
            }
        }
    }
}
