/*
 * Reflection helpers for the editor that move modifier state between objects and JSON for remote
 * clients. SetFields writes values from a JSON object onto matching public instance fields,
 * converts each value to the field's type, and returns the names of the fields it set. ModInfo
 * reads a modifier's public instance fields into a dictionary. It replaces fields listed in
 * BigFields with a short text summary and wraps the result with the index, type, name and warning.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Numerics;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using SharpDX.D3DCompiler;
using WinForms = System.Windows.Forms;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Reflection;
using WelreTo.Core.Scenes;
using WelreTo.Core.Modifiers;
using System.Linq;
using ImGuiNET;
using DXGI = global::SharpDX.DXGI;
using Buffer = SharpDX.Direct3D11.Buffer;
using DriverType = SharpDX.Direct3D.DriverType;
using FillMode = global::SharpDX.Direct3D11.FillMode;
using FxCullMode = global::SharpDX.Direct3D11.CullMode;
using Resource = SharpDX.Direct3D11.Resource;
using WelreTo.Core.Addons;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;
using Vector4 = System.Numerics.Vector4;

namespace WelreTo.Editor
{
	public sealed partial class EditorApp : IDisposable, IAddonHost
	{
		/// <summary>Fields too large to stream over the wire — only a summary.</summary>
		private static readonly HashSet<string> BigFields = new(StringComparer.OrdinalIgnoreCase)
		{ "Positions", "FN", "SU", "SV", "Materials", "PolyVertCounts", "Vertices", "Indices" };

		/// <summary>Assign named fields from a JSON object onto any object; returns set field names.</summary>
		private static List<string> SetFields(object target, JsonObject? values)
		{
			// The list holds the fields' declared names, not the JSON keys. It is empty when
			// values is null.
			var done = new List<string>();
			if (values is null)
			{
				return done;
			}
			var t = target.GetType();
			foreach (var (key, node) in values)
			{
				if (node is null)
				{
					continue;
				}
				// Keys match case-insensitively, so "radius" finds a field named Radius.
				// Properties are never considered.
				var f = t.GetFields(BindingFlags.Public | BindingFlags.Instance)
					.FirstOrDefault(x => string.Equals(x.Name, key,
						StringComparison.OrdinalIgnoreCase));
				if (f is not null)
				{
					var ft = f.FieldType;
					object? val;
					// Numbers are read as double and then cast, so 2.7 sent to an int field
					// becomes 2.
					if (ft == typeof(float)) val = (float)node.GetValue<double>();
					else if (ft == typeof(int)) val = (int)node.GetValue<double>();
					else if (ft == typeof(uint)) val = (uint)node.GetValue<double>();
					else if (ft == typeof(bool)) val = node.GetValue<bool>();
					else if (ft == typeof(string)) val = node.GetValue<string>();
					else if (ft == typeof(Vector3) && node is JsonArray arr && arr.Count >= 3)
						val = new Vector3((float)arr[0]!.GetValue<double>(), (float)arr[1]!.GetValue<double>(), (float)arr[2]!.GetValue<double>());
					else if (ft.IsEnum)
						val = node is JsonValue jv && jv.TryGetValue<string>(out var s)
							? Enum.Parse(ft, s, true)
							: Enum.ToObject(ft, (int)node.GetValue<double>());
					else val = null;
					// A value of an unsupported type, or a Vector3 array with fewer than three
					// items, leaves val null. That field is skipped and not reported.
					if (val is not null) { f.SetValue(target, val); done.Add(f.Name); }
				}
			}
			return done;
		}

		/// <summary>Modifier summary for remote clients (big fields summarised).</summary>
		private static object ModInfo(Modifier m, int i)
		{
			var fields = new Dictionary<string, object?>();
			foreach (var f in m.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
			{
				// Name is already sent at the top level of the result, and Expanded is left out.
				if (f.Name is "Name" or "Expanded")
				{
					continue;
				}
				var val = f.GetValue(m);
				// For example, a 300-item array becomes "300 values" and a MeshData with 12
				// polygons becomes "mesh 12 polys".
				if (BigFields.Contains(f.Name))
				{
					fields[f.Name] = val is null ? null : val switch
					{
						Array a => a.Length + " values",
						MeshData d => "mesh " + d.FN.Length + " polys",
						_ => "set"
					};
				}
				else
				{
					// Vector3 values go through V3, and enums are sent by name.
					fields[f.Name] = val switch
					{
						Vector3 v => V3(v),
						Enum e => e.ToString(),
						_ => val
					};
				}
			}
			// The warning is null when the modifier is not an IEditableModifier.
			return new
			{
				index = i,
				type = m.TypeName,
				name = m.Name,
				warning = (m as IEditableModifier)?.Warning,
				fields
			};
		}
	}
}
