namespace WelreTo.Core.Tripo;

/// <summary>What a Tripo job is made from: a prompt, one image, or several views.</summary>
public enum TripoInput { Text, Image, Multiview }
