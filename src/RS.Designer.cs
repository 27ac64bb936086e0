namespace Garrino.Efir.Communication {
    /// <summary>
    ///   Класс ресурса со строгой типизацией для поиска локализованных строк и пр.
    /// </summary>
    // Этот класс был автоматически создан программой StronglyTypedResourceBuilder
    // с помощью такого средства, как ResGen или Visual Studio.
    // Чтобы добавить или удалить член, измените файл .ResX и снова запустите ResGen
    // с параметром /str или перестройте свой проект VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class RS {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal RS() {
        }
        
        /// <summary>
        ///   Возвращает кэшированный экземпляр ResourceManager, использованный этим классом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Garrino.Efir.Communication.RS", typeof(RS).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Перезаписывает свойство CurrentUICulture текущего потока для всех
        ///   обращений к ресурсу с помощью этого класса ресурса со строгой типизацией.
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
	    ///   Ищет локализованную строку, похожую на Данных в секции оказалось {0}, что является нечетным числом. Предполагалось, что оно должно быть четным, так как эта секция по идее должна содержать пары имя-значение..
	    /// </summary>
	    internal static string DataIsnOdd {
            get {
                return ResourceManager.GetString("DataIsnOdd", resourceCulture);
            }
        }

	    /// <summary>
	    ///   Ищет локализованную строку, похожую на Добавляемые данные содержат другое количество колонок. Не подходит для секции результирующих данных с несколькими раздами между колонками..
	    /// </summary>
	    internal static string IllegalColumnsInResult {
            get {
                return ResourceManager.GetString("IllegalColumnsInResult", resourceCulture);
            }
        }

	    /// <summary>
	    ///   Ищет локализованную строку, похожую на Нефильное количество колонок в данных {0}. Поддерживается только два или один параметры в колонке, когда секция {1} представляет собой таблицу типа имя-значение..
	    /// </summary>
	    internal static string IllegfalCoumnsCount {
            get {
                return ResourceManager.GetString("IllegfalCoumnsCount", resourceCulture);
            }
        }

	    /// <summary>
	    ///   Ищет локализованную строку, похожую на Секция {0} запрошена только на чтение и в нее нельзя записывать дополнительные данные..
	    /// </summary>
	    internal static string SectionIsReadonly {
            get {
                return ResourceManager.GetString("SectionIsReadonly", resourceCulture);
            }
        }

	    /// <summary>
	    ///   Ищет локализованную строку, похожую на Слишеом много колонок согласно спецификации..
	    /// </summary>
	    internal static string TooMachColumns {
            get {
                return ResourceManager.GetString("TooMachColumns", resourceCulture);
            }
        }
    }
}
