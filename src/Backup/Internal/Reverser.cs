/*
 * Compares two objects by the value of a named public instance property read through reflection,
 * so a list can be sorted by a property chosen at run time. The target type comes from a Type, a
 * type name, or the runtime type of a sample instance. A direction other than ASC swaps the
 * operands to reverse the order.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Collections;

namespace Elvidor.Backup.Internal
{
    public class Reverser<T> : IComparer<T>
    {
        private Type type;
        private ReverserInfo info;

        public Reverser(Type type, string name, ReverserInfo.Direction direction)
        {
            this.type = type;
            this.info.name = name;

            if (direction != ReverserInfo.Direction.ASC)
                this.info.direction = direction;
        }

        public Reverser(string className, string name, ReverserInfo.Direction direction)
        {
            try
            {
                this.type = System.Type.GetType(className, true);

                this.info.name = name;
                this.info.direction = direction;
            }
            catch (Exception e)
            {
                throw new System.Exception(e.Message);
            }
        }

        public Reverser(T t, string name, ReverserInfo.Direction direction)
        {
            this.type = t.GetType();

            this.info.name = name;
            this.info.direction = direction;
        }

        /// <summary>
        /// Reads the property on both objects at each call and compares the values with
        /// CaseInsensitiveComparer, so strings ignore case. Ascending puts "apple" before "Banana",
        /// and the swapped descending call returns the opposite sign.
        /// </summary>
        int System.Collections.Generic.IComparer<T>.Compare(T t1, T t2)
        {
            Object x = type.InvokeMember(info.name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty, null, t1, null);
            Object y = type.InvokeMember(info.name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty, null, t2, null);

            if (info.direction != ReverserInfo.Direction.ASC)
                Swap(ref x, ref y);

            return new CaseInsensitiveComparer().Compare(x, y);
        }

        private void Swap(ref Object x, ref Object y)
        {
            Object temp = null;
            temp = x;
            x = y;
            y = temp;
        }
    }
}
