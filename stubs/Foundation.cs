// Stand-in for the Windows Runtime interfaces of Windows.Foundation, Windows.Foundation.Collections
// and Windows.UI.Xaml.Interop that src/ names. An asynchronous action or operation is a .NET Task
// with its own cancellation source (see AsyncInfo.cs).
using System.Collections.Generic;

namespace Windows.Foundation
{
    public interface IAsyncAction
    {
    }

    public interface IAsyncOperation<TResult>
    {
    }

    public interface IAsyncOperationWithProgress<TResult, TProgress>
    {
    }

    public interface IStringable
    {
        string ToString();
    }
}

namespace Windows.Foundation.Collections
{
    public interface IIterable<T>
    {
        IIterator<T> First();
    }

    public interface IIterator<T>
    {
        T Current { get; }
        bool HasCurrent { get; }
        bool MoveNext();
    }

    public interface IVectorView<T> : IIterable<T>
    {
        T GetAt(uint index);
        uint Size { get; }
        bool IndexOf(T value, out uint index);
        uint GetMany(uint startIndex, T[] items);
    }

    public interface IVector<T> : IIterable<T>
    {
        T GetAt(uint index);
        uint Size { get; }
        IVectorView<T> GetView();
        bool IndexOf(T value, out uint index);
        void SetAt(uint index, T value);
        void InsertAt(uint index, T value);
        void RemoveAt(uint index);
        void Append(T value);
        void RemoveAtEnd();
        void Clear();
        uint GetMany(uint startIndex, T[] items);
        void ReplaceAll(T[] items);
    }

    /// <summary>
    /// A set of named values; src/ hands one to XmlElement.SelectSingleNodeNS as prefix to
    /// namespace URI.
    /// </summary>
    public sealed class PropertySet : Dictionary<string, object>
    {
    }
}

namespace Windows.UI.Xaml.Interop
{
    public interface IBindableIterable
    {
        IBindableIterator First();
    }

    public interface IBindableIterator
    {
        object Current { get; }
        bool HasCurrent { get; }
        bool MoveNext();
    }
}
