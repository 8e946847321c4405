/*
 * Base Realm object that gives subclasses a primary-key Id and a SetProperty helper, which writes
 * a backing field only when the new value differs.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PropertyChanged;
using Realms;

namespace Pelrevio.Core.Models
{
    [Preserve(AllMembers = true)]
    public class BaseModel : RealmObject
    {
        bool isBusy;

        public bool IsBusy
        {
            get { return isBusy; }
            set { SetProperty(ref isBusy, value); }
        }

        [PrimaryKey]
        [DoNotNotify]
        [Preserve]
        public long Id { get; set; }

        /// <summary>
        /// Compares with the type's default equality comparer; if the values are equal, it returns
        /// false and leaves the field alone, otherwise it stores the value and returns true.
        /// </summary>
        protected bool SetProperty<T>(ref T backingStore, T value,
            [CallerMemberName] string propertyName = "",
            Action onChanged = null)
        {
            // Example: setting IsBusy to true while it is already true returns false.
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            return true;
        }

    }
}
