/*
 * Reads items of one type from a database query page by page, building them from rows only when a
 * page needs them. Open binds the command to a connection from the provider and starts a
 * forward-only reader. Each page request reads only as many further rows as are needed to reach
 * that page's end, and appends the built items to a cache, so earlier pages are served again from
 * memory. When the reader runs out of rows it closes itself and the connection. Items built by
 * each read are reported to Sync as loaded. Open has to run before any page is read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace pelterel.Valviza
{
    /// <summary>
    /// Класс, реализующий поблочное чтение данных из базы данных
    /// </summary>
    public class ItemPageReader<TItem> where TItem : BaseItem, new()
    {
        /// <summary>
        /// Возвращает и записывает количество объектов со странице. По умолчанию - 30
        /// </summary>
        public int PageLength
        {
            get { return _pageLength; }
            set { if (value <= 0) { throw new CoreException("Количество объектов на странице должно быть больше 0"); } SetPageLength(value); }
        }

        /// <summary>
        /// Возвращает номер страницы
        /// </summary>
        public int PageIndex { get { return _pageIndex; } }

        /// <summary>
        /// Создает экземпляр класса ItemPageReader
        /// </summary>
        /// <param name="source">Источник</param>
        /// <param name="command">Запрос базы данных</param>
        internal ItemPageReader(IInternalItemSource source, DbCommand command)
        {
            CoreException.CheckEmpty("source", source);
            _source = source;
            CoreException.CheckEmpty("command", command);
            _command = command;
        }

        /// <summary>
        /// Открывает ридер
        /// </summary>
        internal void Open(int length)
        {
            try
            {
                // Load start and finish are always raised as a pair, even when validation or
                // opening throws, through the finally below.
                _source.Model.RaiseLoadStarted(typeof(TItem));
                if (length <= 0) { throw new CoreException("Длина страницы объектов данных должна быть больше 0."); }
                _pageLength = length;
                _connection = _source.Model.Provider.GetConnection();
                _command.Connection = _connection;
                // The connection stays open after Open returns, because the reader keeps using it;
                // Close, or reaching the last row, releases it.
                _connection.Open();
                _reader = _source.Model.ExecuteReader(_command, false);
                // This call fills _emptyvalues; ReadDataPage places those values in the slots
                // after the reader's columns in its row array.
                _map = _source.Info.GetRecordMap(_reader, out _emptyvalues);
                _objects = new List<TItem>();
            }
            finally
            {
                _source.Model.RaiseLoadFinished(typeof(TItem));
            }
        }

        /// <summary>
        /// Закрывает ридер
        /// </summary>
        public void Close()
        {
            // The null and state checks let Close run before Open, or more than once.
            if (_reader != null && !_reader.IsClosed) { _reader.Close(); }
            if (_connection != null && (_connection.State & ConnectionState.Open) == ConnectionState.Open) { _connection.Close(); }
        }

        /// <summary>
        /// Загружает и возвращает объекты, расположенные на странице
        /// </summary>
        /// <param name="index">Индекс страницы</param>
        public List<TItem> ReadPage(int index)
        {
            List<TItem> objects = new List<TItem>();
            int i;
            int a;
            int b;

            // A negative index, such as ReadPrevPage from page 0, returns an empty list and leaves
            // PageIndex unchanged.
            if (index >= 0)
            {
                ReadDataPage(index);
                a = _pageLength * index;
                b = a + _pageLength;
                // PageIndex moves even when the page lies past the last row and the returned list
                // is empty.
                _pageIndex = index;
                if (_objects.Count > a)
                {
                    // With length 30 and index 2, a=60 and b=90; if 75 rows were read in all,
                    // items 60 to 74 are returned.
                    for (i = a; i < (_objects.Count < b ? _objects.Count : b); i++)
                    {
                        objects.Add(_objects[i]);
                    }
                }
            }

            return objects;
        }

        /// <summary>
        /// Загружает объекты со страницы данных
        /// </summary>
        /// <param name="index">Индекс страницы данных</param>
        private void ReadDataPage(int index)
        {
            TItem item = null;
            bool eof = false;
            int a;
            int b;
            object[] values;
            List<TItem> objects;

            try
            {
                _source.Model.RaiseLoadStarted(typeof(TItem));
                if (index >= 0)
                {
                    a = _pageLength * index;
                    b = a + _pageLength;

                    // Once the last row has been read the reader is closed, so later calls read
                    // nothing and rely on the cache alone.
                    if (!_reader.IsClosed)
                    {
                        objects = new List<TItem>();
                        // One array is reused for every row: GetValues overwrites the first
                        // FieldCount slots, while the copied empty values in the tail stay as they
                        // are.
                        values = new object[_reader.FieldCount + _emptyvalues.Length];
                        _emptyvalues.CopyTo(values, _reader.FieldCount);
                        // The count test comes first, so no extra row is consumed once the cache
                        // holds b items; eof becomes true only when Read reports no more rows.
                        while (_objects.Count < b && !(eof = !_reader.Read()))
                        {
                            _reader.GetValues(values);
                            item = (TItem)_source.Create();
                            ((IInternalBaseItem)item).ReadItem(_map, values);
                            _objects.Add(item);
                            objects.Add(item);
                        }

                        if (eof) { Close(); }
                        // Only items built in this call are reported, and Sync raises nothing for
                        // an empty batch.
                        Sync.RegisterLoadItems(objects);
                    }
                }
            }
            finally
            {
                _source.Model.RaiseLoadFinished(typeof(TItem));
            }
        }

        /// <summary>
        /// Загружает и возвращает объекты на следующей странице
        /// </summary>
        /// <returns>Список объектов</returns>
        public List<TItem> ReadNextPage()
        {
            List<TItem> objects = ReadPage(_pageIndex + 1);
            return objects;
        }

        /// <summary>
        /// Загружает и возвращает объекты на предыдущей странице
        /// </summary>
        /// <returns>Список объектов</returns>
        public List<TItem> ReadPrevPage()
        {
            List<TItem> objects = ReadPage(_pageIndex - 1);
            return objects;
        }

        /// <summary>
        /// Изменяет количество объектов на странице
        /// </summary>
        /// <param name="value">Новое значение</param>
        private void SetPageLength(int value)
        {
            if (value != _pageLength)
            {
                // The index is rescaled so that the new page ends where the old one did, rounding
                // down when the lengths don't divide. For example, length 30 at index 1 (rows
                // 0–59) with a new length of 20 gives (30/20 × 2) − 1 = 2, which is rows 40–59. An
                // index of -1 stays -1, and nothing is read.
                _pageIndex = (int)(((double)_pageLength / value) * (_pageIndex + 1)) - 1;
                _pageLength = value;
                ReadDataPage(_pageIndex);
            }
        }

        #region не public

        private int _pageLength = 30;

        /// <summary>
        /// -1 means no page has been read yet, so ReadNextPage starts at page 0.
        /// </summary>
        private int _pageIndex = -1;

        private DbConnection _connection;

        private byte[] _map;

        private object[] _emptyvalues;

        private IInternalItemSource _source;

        private DbDataReader _reader;

        private DbCommand _command;

        /// <summary>
        /// Holds every item read so far, in reader order; it only grows.
        /// </summary>
        private List<TItem> _objects;

        #endregion
    }
}
