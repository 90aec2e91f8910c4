/*
 * Enumerations naming the app's top-level screens and the shell's sections.
 */
namespace Lorbetec.App;

public enum AppScreen { Welcome, Pair, Login, Shell }
public enum AppSection { Stations, Recents, Keypad, Messages, Chat, Contacts, Mic, Settings }
