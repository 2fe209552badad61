/*
 * Event handler with the sender-plus-EventArgs shape; the sender is named units and typed object.
 */
using System;

namespace App.Units;

internal delegate void UnitsChangedHandler(object units, EventArgs e);
