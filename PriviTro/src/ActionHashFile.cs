/*
 * Computes a SHA-1 hash of a file and finishes with it as the message. A path that resolves to a
 * local name is read from disk from FromPosition for Length bytes and hashed as base64. Any other
 * file is downloaded whole into memory through ActionCopyFileFromRemote and hashed by
 * Node.CreateHash_SHA1.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using NodeNet;

namespace PriviTro {
	public class ActionHashFile : Action {
		public string File;
		public string LocalFileName;
		public Account AsUser;

		public string Hash;
		public long FromPosition;
		public long Length;

		protected override void Start() {
			if (LocalFileName == null) {
				Assert.IsNotNull(File);
				Assert.IsNotNull(AsUser);
				PriviTroPath p = new PriviTroPath(File);
				// A remote path leaves LocalFileName null, which selects the download branch
				// below.
				if (p.IsLocal()) LocalFileName = p.GetLocalName(AsUser);
			}
			if (LocalFileName != null) {
				HashLocalFile(LocalFileName);
			} else {
				HashRemoteFile(File);
			}
		}

		private void HashRemoteFile(string name) {
			ActionCopyFileFromRemote action = new ActionCopyFileFromRemote();
			action.From = name;
			action.Go(delegate(Action a) {
				if (a.Result != "OK") {
					Finish(a.Result,a.Message);
				} else {
					Hash = Node.CreateHash_SHA1(action.Content);
					Finish("OK", Hash);
				}
			});
		}

		private void HashLocalFile(string name) {
			FileStream fs;
			BinaryReader br;
			SHA1 sha1 = new SHA1CryptoServiceProvider();

			// Open the file.
			try {
				fs = new FileStream(this.LocalFileName, FileMode.Open, FileAccess.Read);
			} catch (Exception) {
				this.Finish("err");
				return;
			}

			// Set the stream position to the start position.
			int got = 0;
			// Zero Length means up to the end of the file. A 5000-byte file read from position
			// 1000 hashes 4000 bytes.
			if (this.Length == 0) this.Length = fs.Length - this.FromPosition;
			br = new BinaryReader(fs);
			fs.Seek(this.FromPosition, System.IO.SeekOrigin.Begin);

			int size = 1000000;
			long remaining = Length;
			byte[] buffer = new byte[size];
			// Reads and hashes in blocks of 1,000,000 bytes, and the last block of at most that
			// size goes to TransformFinalBlock.
			while (remaining > size) {
				int avail = size - got;
				remaining = remaining - avail;
				br.Read(buffer, got, avail);
				got = sha1.TransformBlock(buffer, 0, size, buffer, 0);
				if (got == size) {
					got = 0;
				} else {
					avail = size - got;
					Array.Copy(buffer, got, buffer, 0, avail);
					got = avail;
				}
			}
			br.Read(buffer, got, (int) remaining);
			sha1.TransformFinalBlock(buffer, 0, (int) (got + remaining));
			Hash = Convert.ToBase64String(sha1.Hash);
			// A 20-byte SHA-1 digest in base64 is always 28 characters.
			Assert.AreEqual(28, this.Hash.Length);
			br.Close();
			fs.Close();
			this.Finish("OK", Hash);
		}
	}
}
