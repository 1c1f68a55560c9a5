/*
 * Contract for importing key data and for getting, checking and releasing native handles.
 */
using System;

namespace CameraArchive
{
	internal interface IKeyContainer
	{
		IntPtr GetHandle();

		bool IsValid(IntPtr handle);

		void Release(IntPtr handle);

		void Import(string keyData);
	}
}
