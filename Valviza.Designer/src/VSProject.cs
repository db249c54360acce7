/*
 * Wraps an EnvDTE.Project and copies its name, full name, items and root namespace in the
 * constructor. While Project is set, each property reads the live project and uses the copies only
 * when Project is null. Equals and GetHashCode both key on the wrapped project, so two wrappers of
 * one project count as equal. ToString returns Name.
 */
using System;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio;

namespace pelterel.Valviza.Design {
    class VSProject {
        public EnvDTE.Project Project {
            get;
            private set;
        }

        public string Name {
            get {
                return (Project == null ? _name : Project.Name);
            }
        }
        string _name = string.Empty;

        public string FullName {
            get {
                return (Project == null ? _fullName : Project.FullName);
            }
        }
        string _fullName = string.Empty;

        public string Namespace {
            get {
                return (Project == null ? _namespace : GetNamespace());
            }
        }
        string _namespace = string.Empty;

        public EnvDTE.ProjectItems ProjectItems {
            get {
                return (Project == null ? _projectItems : Project.ProjectItems);
            }
        }
        EnvDTE.ProjectItems _projectItems;

        /// <summary>
        /// Any failure while reading the project is swallowed, and the affected fields keep their
        /// defaults: empty strings, or null for the items.
        /// </summary>
        public VSProject(EnvDTE.Project project) {
            CoreException.CheckEmpty("project", project);
            Project = project;
            try {
                _name = Project.Name;
                _fullName = Project.FullName;
                _projectItems = Project.ProjectItems;
                _namespace = GetNamespace();
            }
            catch { }
        }

        /// <summary>
        /// Scans the project's properties for "RootNamespace" and returns the first match. The
        /// result is empty when there is no project, no such property, or the read throws.
        /// </summary>
        string GetNamespace() {
            string result = string.Empty;
            try {
                if (Project != null) {
                    foreach (EnvDTE.Property property in Project.Properties) {
                        if (property.Name == "RootNamespace") {
                            result = (string)property.Value;
                            break;
                        }
                    }
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Hashed by the wrapped project, as Equals matches by it, so equal wrappers have equal
        /// hashes.
        /// </summary>
        public override int GetHashCode() {
            return Project != null ? Project.GetHashCode() : base.GetHashCode();
        }

        /// <summary>
        /// Reference equality is checked first. Otherwise two wrappers are equal when their
        /// projects are equal, and a wrapper with a null Project equals only itself.
        /// </summary>
        public override bool Equals(object obj) {
            bool result = base.Equals(obj);
            if (!result) {
                VSProject project = obj as VSProject;
                if (project != null && Project != null) {
                    result = Project.Equals(project.Project);
                }
            }
            return result;
        }

        public override string ToString() {
            return Name;
        }
    }
}
