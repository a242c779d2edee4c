/*
 * Turns the text table of a BMC user listing into account models. Parse drops the first line as a
 * header and splits each remaining row on whitespace. It maps the last column to a BmcUserLevel
 * through GetUserLevel, which compares the text with each enum value's Description attribute, or
 * with its name when there is none.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Vallalin.Common.ApiModels.Host;
using Vallalin.Common.Enums;

namespace Vallalin.Common.Ipmi
{
    public static class UserListParser
    {
        public static IReadOnlyList<HostBmcAccountReadModel> Parse(string userListText)
        {
            var userListParts = userListText.Split(new[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            var accounts = new List<HostBmcAccountReadModel>();
            var regexEntries = new Regex(@"\s+");
            foreach (var userParts in userListParts.Skip(1))
            {
                var userArr = regexEntries.Split(userParts).Where(part => part != string.Empty).ToArray();
                // The level NO ACCESS splits into two tokens, so a last token of ACCESS is
                // rejoined to NO ACCESS before lookup.
                var accessDesc = userArr[userArr.Length - 1] == "ACCESS" ? "NO ACCESS" : userArr[userArr.Length - 1];
                var accessLevel = GetUserLevel(accessDesc);
                // Token 0 must parse as an integer id. The login is token 1 when the row has seven
                // tokens, or six tokens with a level other than NO_ACCESS. A six-token NO ACCESS
                // row or a shorter row gets a null login.
                accounts.Add(new HostBmcAccountReadModel
                {
                    Id = int.Parse(userArr[0]),
                    Login = userArr.Length == 7 || (userArr.Length == 6 && accessLevel != BmcUserLevel.NO_ACCESS) ? userArr[1] : null,
                    UserLevel = accessLevel
                });
            }

            return accounts;
        }


        /// <summary>
        /// No matching value throws NotSupportedException, which aborts the whole Parse call.
        /// </summary>
        private static BmcUserLevel GetUserLevel(string part)
        {
            foreach (BmcUserLevel level in Enum.GetValues(typeof(BmcUserLevel)))
            {
                if (GetEnumDescription(level).Equals(part, StringComparison.InvariantCultureIgnoreCase))
                {
                    return level;
                }
            }

            throw new NotSupportedException($"Description '{part}' is not supported for '{nameof(BmcUserLevel)}' enum");
        }

        /// <summary>
        /// Reads the Description attribute of the enum field; for example, a value without the
        /// attribute returns its own name.
        /// </summary>
        private static string GetEnumDescription(Enum value)
        {
            FieldInfo fi = value.GetType().GetField(value.ToString());

            DescriptionAttribute attribute = fi.GetCustomAttribute<DescriptionAttribute>();

            return attribute == null ? value.ToString() : attribute.Description;
        }
    }
}
