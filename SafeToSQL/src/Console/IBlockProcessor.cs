/*
 * Declares a contract for processing indexed byte blocks, then finishing.
 */
using System;

namespace Console
{
	public interface IBlockProcessor
	{
		int ProcessBlock(int index, byte[] data);
		void Finish();
	}
}
