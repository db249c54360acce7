/*
 * Validates the attributes declared directly on a model type and keeps them in four lists, served
 * through a static cache keyed by full type name. GetInfo builds the entry on first request, runs
 * ReadInfo once and hands the same instance to every later caller. ReadInfo fills modes,
 * procedures with their parameters, model parameters and archive types in that order, and the
 * first failed check throws. All name lookups use the Find helpers, which compare names ignoring
 * case.
 */
using System.Collections.Generic;
using System;

namespace pelterel.Valviza
{
    /// <summary>
    /// Reads and checks the mode, procedure, parameter and archive settings declared as attributes
    /// on a model type; any conflict throws a CoreException.
    /// </summary>
    internal class ModelInfo
    {
        /// <summary>
        /// These lists stay empty until ReadInfo runs. The properties below return the lists
        /// themselves, so a change made through them alters the cached entry shared by every caller
        /// of GetInfo.
        /// </summary>
        private List<TargetModeAttribute> _modes = new List<TargetModeAttribute>();
        private List<ProcedureAttribute> _procedures = new List<ProcedureAttribute>();
        private List<ModelParameterAttribute> _parameters = new List<ModelParameterAttribute>();
        private List<ArchiveTypeAttribute> _archiveTypes = new List<ArchiveTypeAttribute>();

        private Type _type;

        public List<TargetModeAttribute> Modes { get { return _modes; } }
        public List<ProcedureAttribute> Procedures { get { return _procedures; } }
        public List<ModelParameterAttribute> Parameters { get { return _parameters; } }
        public List<ArchiveTypeAttribute> ArchiveTypes { get { return _archiveTypes; } }

        /// <summary>
        /// Only the type is stored here. ReadInfo is private and is called only from GetInfo, so an
        /// instance built directly with this constructor keeps all four lists empty.
        /// </summary>
        public ModelInfo(Type type)
        {
            _type = type;
        }

        /// <summary>
        /// Procedures are read before their parameters, so each parameter can be attached to a
        /// procedure that is already known.
        /// </summary>
        private void ReadInfo()
        {
            ReadModes();
            ReadProcedures();
            ReadParameters();
            ReadArchiveTypes();
        }

        private void ReadModes()
        {
            //Загружаем режимы приемников данных
            object[] arrModes = _type.GetCustomAttributes(typeof(TargetModeAttribute), false);
            // The attributes are read with inherit set to false, so only attributes declared on
            // this type count, not those on its base classes.
            foreach (TargetModeAttribute mode in arrModes)
            {
                // Mode names are unique ignoring case; the check runs against modes already added
                // from the same type.
                if (GetMode(mode.Name) != null)
                {
                    throw new CoreException(XString.Values("Режим приемников данных '{0}' уже описан для модели данных '{1}'.", mode.DisplayName, _type.FullName));
                }
                // A mode needs a parameter name and a value for each of the New, Modified and
                // Deleted states.
                if (mode.Parameter == string.Empty)
                {
                    throw new CoreException(XString.Values("Режим приемников данных '{0}' не содержит имя параметра.", mode.DisplayName));
                }
                if (mode.New == string.Empty)
                {
                    throw new CoreException(XString.Values("Режим приемников данных '{0}' не содержит значение для состояния '{1}'.", mode.DisplayName, ItemStates.New));
                }
                if (mode.Modified == string.Empty)
                {
                    throw new CoreException(XString.Values("Режим приемников данных '{0}' не содержит значение для состояния '{1}'.", mode.DisplayName, ItemStates.Modified));
                }
                if (mode.Deleted == string.Empty)
                {
                    throw new CoreException(XString.Values("Режим приемников данных '{0}' не содержит значение для состояния '{1}'.", mode.DisplayName, ItemStates.Deleted));
                }
                // A mode is added only after every check passes, so later attributes are compared
                // for duplicates against modes that are already valid.
                _modes.Add(mode);
            }
        }

        private void ReadProcedures()
        {
            //Загружаем процедуры
            object[] arrProcedures = _type.GetCustomAttributes(typeof(ProcedureAttribute), false);
            foreach (ProcedureAttribute procedure in arrProcedures)
            {
                //Проверяем описание процедур
                if (procedure.Name == string.Empty)
                {
                    throw new CoreException(XString.Values("Логическая процедура должна иметь имя ({0}.", _type.FullName));
                }
                // The duplicate check goes through GetProcedure, which ignores case, so procedures
                // named "Calc" and "CALC" collide and the second one throws.
                if (GetProcedure(procedure.Name) != null)
                {
                    throw new CoreException(XString.Values("Логическая процедура '{0}' уже описана для модели данных '{1}'.", procedure.Name, _type.FullName));
                }
                _procedures.Add(procedure);
            }

            //Загружаем аргументы процедур
            arrProcedures = _type.GetCustomAttributes(typeof(ProcedureParameterAttribute), false);
            // Parameter attributes sit on the model type itself, not on the procedure, and each
            // one names its procedure in its Procedure property. They are read only after all
            // procedures have been added.
            foreach (ProcedureParameterAttribute parameter in arrProcedures)
            {
                //Проверяем описание параметра
                if (parameter.Name == string.Empty)
                {
                    throw new CoreException(XString.Values("В модели данных '{0}' описан параметр логической процедуры без определенного имени.", _type.FullName));
                }
                if (parameter.Procedure == string.Empty)
                {
                    throw new CoreException(XString.Values("В модели данных '{0}' описан параметр логической процедуры для которой не определено имя.", _type.FullName));
                }
                //Проверяем существование процедуры для параметра
                ProcedureAttribute procedure = GetProcedure(parameter.Procedure);
                // The lookup ignores case, so a parameter whose Procedure is "calc" attaches to a
                // procedure declared as "Calc". A parameter that names an unknown procedure throws
                // instead of being dropped.
                if (procedure == null)
                {
                    throw new CoreException(XString.Values("Логическая процедура '{0}' не описана для модели данных '{1}'.", parameter.Procedure, _type.FullName));
                }
                //Проверяем на уникальность имени параметра
                List<ProcedureParameterAttribute> parameters = procedure.Parameters;
                // Parameter names must be unique within their procedure, ignoring case.
                if (parameters.Exists(delegate(ProcedureParameterAttribute it) { return string.Compare(it.Name, parameter.Name, true) == 0; }))
                {
                    throw new CoreException(XString.Values("Для логической процедуры '{0}' уже описан параметр '{1}' в модели данных '{2}'.", parameter.Procedure, parameter.Name, _type.FullName));
                }
                // The parameter goes into the Parameters list of the procedure instance held in
                // _procedures, which is the same list that Procedures exposes.
                procedure.Parameters.Add(parameter);
            }

            //Сортируем параметры процедур
            foreach (ProcedureAttribute procedure in _procedures)
            {
                // The parameters are sorted by Order ascending, so orders 2, 0, 1 end up as 0, 1,
                // 2. List.Sort is not stable, so parameters with equal Order may come out in any
                // relative order.
                procedure.Parameters.Sort(delegate(ProcedureParameterAttribute a, ProcedureParameterAttribute b)
                {
                    return a.Order < b.Order ? -1 : a.Order > b.Order ? 1 : 0;
                });
            }
        }

        private void ReadParameters()
        {
            object[] parameters = _type.GetCustomAttributes(typeof(ModelParameterAttribute), false);
            // A model parameter needs a non-empty name that is unique ignoring case. No other
            // property is checked.
            foreach (ModelParameterAttribute parameter in parameters)
            {
                if (parameter.Name == string.Empty)
                {
                    throw new CoreException("Имя общего параметра модели не может быть пустым.");
                }
                //Проверка на уникальность
                if (_parameters.Exists(delegate(ModelParameterAttribute it) { return string.Compare(it.Name, parameter.Name, true) == 0; }))
                {
                    throw new CoreException(XString.Values("Общий параметр с именем '{0}' уже описан для модели данных '{1}'.", parameter.Name, _type.FullName));
                }
                _parameters.Add(parameter);
            }
        }

        private void ReadArchiveTypes()
        {
            object[] arrArchiveTypes = _type.GetCustomAttributes(typeof(ArchiveTypeAttribute), false);
            // For an archive type, this method checks only that the name is unique. Each of the
            // field and action settings below must be non-empty.
            foreach (ArchiveTypeAttribute archiveType in arrArchiveTypes)
            {
                //Проверяем на уникальность
                if (_archiveTypes.Exists(delegate(ArchiveTypeAttribute it) { return string.Compare(it.Name, archiveType.Name, true) == 0; }))
                {
                    throw new CoreException(XString.Values("Тип механизма архивации с именем '{0}' уже описан для модели данных '{1}'.", archiveType.Name, _type.FullName));
                }
                #region Проверяем поля
                if (archiveType.ActionField == string.Empty)
                {
                    throw new CoreException(XString.Values("Тип механизма архивации с именем '{0}' в модели данных '{1}' не описывает поле 'ActionField'.", archiveType.Name, _type.FullName));
                }
                if (archiveType.InsertAction == string.Empty)
                {
                    throw new CoreException(XString.Values("Тип механизма архивации с именем '{0}' в модели данных '{1}' не описывает значение поля 'ActionField' для операции Insert.", archiveType.Name, _type.FullName));
                }
                if (archiveType.UpdateAction == string.Empty)
                {
                    throw new CoreException(XString.Values("Тип механизма архивации с именем '{0}' в модели данных '{1}' не описывает значение поля 'ActionField' для операции Update.", archiveType.Name, _type.FullName));
                }
                if (archiveType.DeleteAction == string.Empty)
                {
                    throw new CoreException(XString.Values("Тип механизма архивации с именем '{0}' в модели данных '{1}' не описывает значение поля 'ActionField' для операции Delete.", archiveType.Name, _type.FullName));
                }
                // Insert, update and delete need distinct action values, compared ignoring case,
                // so the action field can tell the operations apart.
                if (string.Compare(archiveType.InsertAction, archiveType.UpdateAction, true) == 0 ||
                    string.Compare(archiveType.InsertAction, archiveType.DeleteAction, true) == 0 ||
                    string.Compare(archiveType.UpdateAction, archiveType.DeleteAction, true) == 0)
                {
                    throw new CoreException(XString.Values("Тип механизма архивации с именем '{0}' в модели данных '{1}' должен описывать разные значения поля 'ActionField' для разных операций.", archiveType.Name, _type.FullName));
                }
                // The user and time fields are checked only after the action values have been
                // found valid and distinct.
                if (archiveType.UserField == string.Empty)
                {
                    throw new CoreException(XString.Values("Тип механизма архивации с именем '{0}' в модели данных '{1}' не описывает поле 'UserField'.", archiveType.Name, _type.FullName));
                }
                if (archiveType.TimeField == string.Empty)
                {
                    throw new CoreException(XString.Values("Тип механизма архивации с именем '{0}' в модели данных '{1}' не описывает поле 'TimeField'.", archiveType.Name, _type.FullName));
                }
                #endregion
                _archiveTypes.Add(archiveType);
            }
        }

        #region Helpers

        /// <summary>
        /// Returns the first mode whose name matches ignoring case, or null when none matches.
        /// ReadModes also relies on this null result to detect duplicates.
        /// </summary>
        public TargetModeAttribute GetMode(string name)
        {
            TargetModeAttribute res;
            res = _modes.Find(delegate(TargetModeAttribute it) { return string.Compare(it.Name, name, true) == 0; });
            return res;
        }

        /// <summary>
        /// Returns the first matching procedure ignoring case, or null. ReadProcedures uses it both
        /// to reject duplicate names and to find the owner of each parameter.
        /// </summary>
        public ProcedureAttribute GetProcedure(string name)
        {
            ProcedureAttribute res;
            res = _procedures.Find(delegate(ProcedureAttribute it) { return string.Compare(it.Name, name, true) == 0; });
            return res;
        }

        /// <summary>
        /// Looks up an archive type by name the same way, ignoring case, and returns null when
        /// there is no match.
        /// </summary>
        public ArchiveTypeAttribute GetArchiveType(string name)
        {
            ArchiveTypeAttribute res;
            res = _archiveTypes.Find(delegate(ArchiveTypeAttribute it) { return string.Compare(it.Name, name, true) == 0; });
            return res;
        }

        #endregion

        /// <summary>
        /// One shared entry per full type name, built on first request.
        /// </summary>
        private static Dictionary<string, ModelInfo> _types = new Dictionary<string, ModelInfo>();
        /// <summary>
        /// The key is the full type name, so two types with the same full name from different
        /// assemblies would share one entry.
        /// </summary>
        public static ModelInfo GetInfo(Type type)
        {
            ModelInfo info;
            if (!_types.TryGetValue(type.FullName, out info))
            {
                info = new ModelInfo(type);
                // The entry is stored before ReadInfo runs; if ReadInfo throws, the half-filled
                // entry is taken out again, so later calls check the type again.
                _types.Add(type.FullName, info);
                try
                {
                    info.ReadInfo();
                }
                catch
                {
                    _types.Remove(type.FullName);
                    throw;
                }
            }
            // On a repeat call the stored instance is returned as is, and ReadInfo does not run
            // again.
            return info;
        }
    }
}
