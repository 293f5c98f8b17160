/*
 * Declares callback types for a finished action and for a project tree's root.
 */
using System;
using PriviTro;
using NodeNet;

///////////////////////////////////////////////////////////////////////////////////
namespace PriviTro {
	public delegate void ActionCompleted(Action action);
	public delegate void CIModuleGetProjectsCallback(CIProject rootProject);
}
