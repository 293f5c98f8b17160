/*
 * Answers with "true" without looking at Group or User.
 */
using System;
using NodeNet;

namespace PriviTro {
	public class ActionGroupHasUser : Action {
		public string Group;
		public string User;

		protected override void Start() {
			Finish("true");
		}
	}
}
