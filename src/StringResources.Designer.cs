namespace Sage.Data.Sql {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class StringResources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal StringResources() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Sage.Data.Sql.StringResources", typeof(StringResources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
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
        ///   Looks up a localized string similar to COLUMN_NAME.
        /// </summary>
        internal static string COLUMN_NAME {
            get {
                return ResourceManager.GetString("COLUMN_NAME", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SELECT      parameter.COLUMN_NAME      ,system_type.name AS TYPE_NAME      ,parameter.max_length AS LENGTH      ,parameter.precision AS PRECISION  FROM sys.all_parameters parameter      ,sys.types system_type WHERE     system_type.system_type_id = parameter.system_type_id AND       OBJECT_ID = OBJECT_ID (@procedureName)   ORDER BY parameter.parameter_id.
        /// </summary>
        internal static string GetParameters {
            get {
                return ResourceManager.GetString("GetParameters", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to PRECISION.
        /// </summary>
        internal static string PRECISION {
            get {
                return ResourceManager.GetString("PRECISION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to @procedureName.
        /// </summary>
        internal static string ProcedureNameParameter {
            get {
                return ResourceManager.GetString("ProcedureNameParameter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to @RETURN_VALUE.
        /// </summary>
        internal static string RETURN_VALUE_PARAMETER {
            get {
                return ResourceManager.GetString("RETURN_VALUE_PARAMETER", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The SQL database is unavailable. Contact your database administrator..
        /// </summary>
        internal static string TheSQLDatabaseIsUnavailableContactYourDatabaseAdministrator {
            get {
                return ResourceManager.GetString("TheSQLDatabaseIsUnavailableContactYourDatabaseAdministrator", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TYPE_NAME.
        /// </summary>
        internal static string TYPE_NAME {
            get {
                return ResourceManager.GetString("TYPE_NAME", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to connect to the database..
        /// </summary>
        internal static string UnableToConnectToTheDatabase {
            get {
                return ResourceManager.GetString("UnableToConnectToTheDatabase", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to To connect to Sage Exchange Services, an IIS service, Health Monitoring, and SQL database must be installed. You must also have a user account to connect to the SQL database..
        /// </summary>
        internal static string YouMustHaveAUserAccountToConnectToTheSQLDatabase {
            get {
                return ResourceManager.GetString("YouMustHaveAUserAccountToConnectToTheSQLDatabase", resourceCulture);
            }
        }
    }
}
