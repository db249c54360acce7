namespace pelterel.Valviza.Design {
    /// <summary>
    ///   Класс ресурсов со строгой типизацией для поиска локализованных строк и т.д.
    /// </summary>
    // Этот класс создан автоматически классом StronglyTypedResourceBuilder
    // с помощью такого средства, как ResGen или Visual Studio.
    // Чтобы добавить или удалить член, измените файл .ResX и снова запустите ResGen
    // с параметром /str или перестройте свой проект VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Возврат кэшированного экземпляра ResourceManager, использованного этим классом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("pelterel.Valviza.Design.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Перезаписывает свойство CurrentUICulture текущего потока для всех
        ///   обращений к ресурсу с помощью этого класса ресурсов со строгой типизацией.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Ищет локализованный ресурс типа System.Drawing.Bitmap.
        /// </summary>
        internal static System.Drawing.Bitmap _100 {
            get {
                object obj = ResourceManager.GetObject("100", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string MS_SQL_Server_2008_FunctionItemFields {
            get {
                return ResourceManager.GetString("MS_SQL_Server_2008_FunctionItemFields", resourceCulture);
            }
        }
        
        internal static string MS_SQL_Server_2008_FunctionItemParameters {
            get {
                return ResourceManager.GetString("MS_SQL_Server_2008_FunctionItemParameters", resourceCulture);
            }
        }
        
        internal static string MS_SQL_Server_2008_FunctionItems {
            get {
                return ResourceManager.GetString("MS_SQL_Server_2008_FunctionItems", resourceCulture);
            }
        }
        
        internal static string MS_SQL_Server_2008_ProcedureItemParameters {
            get {
                return ResourceManager.GetString("MS_SQL_Server_2008_ProcedureItemParameters", resourceCulture);
            }
        }
        
        internal static string MS_SQL_Server_2008_ProcedureItems {
            get {
                return ResourceManager.GetString("MS_SQL_Server_2008_ProcedureItems", resourceCulture);
            }
        }
        
        internal static string MS_SQL_Server_2008_ProcedureParameters {
            get {
                return ResourceManager.GetString("MS_SQL_Server_2008_ProcedureParameters", resourceCulture);
            }
        }
        
        internal static string MS_SQL_Server_2008_Procedures {
            get {
                return ResourceManager.GetString("MS_SQL_Server_2008_Procedures", resourceCulture);
            }
        }
        
        internal static string MS_SQL_Server_2008_TableItemFields {
            get {
                return ResourceManager.GetString("MS_SQL_Server_2008_TableItemFields", resourceCulture);
            }
        }
        
        internal static string MS_SQL_Server_2008_TableItems {
            get {
                return ResourceManager.GetString("MS_SQL_Server_2008_TableItems", resourceCulture);
            }
        }
        
        internal static string MS_SQL_Server_2008_ViewItemFields {
            get {
                return ResourceManager.GetString("MS_SQL_Server_2008_ViewItemFields", resourceCulture);
            }
        }
        
        internal static string MS_SQL_Server_2008_ViewItems {
            get {
                return ResourceManager.GetString("MS_SQL_Server_2008_ViewItems", resourceCulture);
            }
        }
        
        internal static string MS_SQL_Server_Ce_TableItemFields {
            get {
                return ResourceManager.GetString("MS_SQL_Server_Ce_TableItemFields", resourceCulture);
            }
        }
        
        internal static string MS_SQL_Server_Ce_TableItems {
            get {
                return ResourceManager.GetString("MS_SQL_Server_Ce_TableItems", resourceCulture);
            }
        }
    }
}
