/*
 * These tests reach internal classes of Valviza.Designer.dll through reflection. They create types
 * by name under pelterel.Valviza.Design, set properties from name and value pairs, and call
 * methods by name. They check Connection equality and hashing, and adding and removing a child on
 * tree nodes.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace Valviza.Tests
{
    /// <summary>
    /// Designer (Valviza.Designer) classes that need neither WPF nor Visual Studio, loaded from the built
    /// Valviza.Designer.dll (copied beside the tests) because they are internal.
    /// </summary>
    public class DesignerTests
    {
        /// <summary>
        /// Loaded once when the test class is first used; if the DLL is not beside the tests, every
        /// test fails in the type initializer.
        /// </summary>
        private static readonly Assembly Designer = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Valviza.Designer.dll"));

        /// <summary>
        /// The values alternate between a property name and its value, so "Server", "SRV" sets
        /// Server. Passing true to CreateInstance also allows non-public parameterless
        /// constructors.
        /// </summary>
        private static object New(string type, params object[] values)
        {
            Type t = Designer.GetType("pelterel.Valviza.Design." + type, true);
            object result = Activator.CreateInstance(t, true);
            for (int i = 0; i < values.Length; i += 2)
                t.GetProperty((string)values[i]).SetValue(result, values[i + 1]);
            return result;
        }

        private static void Call(object target, string method, object argument)
        {
            target.GetType().GetMethod(method).Invoke(target, new[] { argument });
        }

        [Fact]
        public void EqualConnectionsHaveEqualHashCodes()
        {
            object a = New("Connection", "Server", "SRV", "Database", "Shop", "User", "sa", "Password", "pw");
            // Differs from a only in the case of Server, so Equals must ignore that case and
            // GetHashCode must agree with it.
            object b = New("Connection", "Server", "srv", "Database", "Shop", "User", "sa", "Password", "pw");

            Assert.True(a.Equals(b));
            Assert.Equal(a.GetHashCode(), b.GetHashCode());
        }

        [Fact]
        public void ChildAddedToATreeNodeCanBeRemoved()
        {
            foreach (string type in new[] { "ItemFolderTreeNode", "ProcedureTreeNode" })
            {
                object parent = New(type), child = New(type);
                Call(parent, "Add", child);
                Call(parent, "Remove", child);

                // After Remove, the child's Parent must be cleared and the parent's Children must
                // be empty again.
                Assert.Null(child.GetType().GetProperty("Parent").GetValue(child));
                Assert.Empty((System.Collections.ICollection)parent.GetType().GetProperty("Children").GetValue(parent));
            }
        }
    }
}
