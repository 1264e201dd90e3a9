/*
 * Implements WPF commands whose execute and enabled-check delegates can be swapped at run time.
 * DelegateCommand keeps the current delegates plus stacks of earlier ones: Delegate installs a
 * handler and saves the old one, and a null argument restores the previous one.
 * TextDelegateCommand adds the name, group, text, tooltip, icon keys and key gestures that a menu
 * or button displays. CheckableDelegateCommand executes itself when its checked state is set.
 * TextLabelDelegateCommand ignores Delegate, so it never gets a handler that way.
 */
using System;
using System.Windows.Input;
using System.Collections.Generic;
using System.Windows;

namespace CALVELIA.LanneNex.ViewModels
{
    /// <summary>
    /// Класс, реализующий ICommand интерфейс для делегирования выполнения команды
    /// </summary>
    public class DelegateCommand : ICommand
    {
        #region ICommand Members

        private Action<object> _command;
        private Func<object, bool> _canExecute;

        /// <summary>
        /// Enabled state is re-queried whenever WPF's CommandManager suggests it, not when the
        /// delegates change, so controls update on the next requery.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        /// <summary>
        /// Earlier handlers and checks. Delegate pushes them here and pops them when it receives
        /// null; a pushed value may itself be null.
        /// </summary>
        private Stack<Action<object>> _executeStack = new Stack<Action<object>>();
        private Stack<Func<object, bool>> _canExecuteStack = new Stack<Func<object, bool>>();

        public DelegateCommand(Action<object> command, Func<object, bool> canExecute = null)
        {
            _canExecute = canExecute;
            _command = command;
        }

        public DelegateCommand()
        {
        }

        public virtual void Delegate(Action<object> command)
        {
            if (command != null)
            {
                // The current handler is saved before being replaced, even when it is null, so a
                // later Delegate(null) returns to it.
                _executeStack.Push(_command);
                this._command = command;
            }
            else
            {
                // Example: after Delegate(A) and Delegate(B), Delegate(null) restores A, and a
                // second Delegate(null) restores whatever was there before A. With the stack empty
                // the handler becomes null.
                if (_executeStack.Count > 0)
                {
                    _command = _executeStack.Pop();
                }
                else
                {
                    _command = null;
                }
            }
        }

        /// <summary>
        /// Handler and check are pushed or popped independently. A non-null command with a null
        /// canExecute still pops the previous check, or clears it when none was saved.
        /// </summary>
        public virtual void Delegate(Action<object> command, Func<object, bool> canExecute)
        {
            if (command != null)
            {
                _executeStack.Push(_command);
                this._command = command;
            }
            else
            {
                if (_executeStack.Count > 0)
                {
                    _command = _executeStack.Pop();
                }
                else
                {
                    _command = null;
                }
            }

            if (canExecute != null)
            {
                _canExecuteStack.Push(_canExecute);
                _canExecute = canExecute;
            }
            else
            {
                if (_canExecuteStack.Count > 0)
                {
                    _canExecute = _canExecuteStack.Pop();
                }
                else
                {
                    _canExecute = null;
                }
            }
        }

        public Func<object, bool> CanExecuteCommand
        {
            get
            {
                return this._canExecute;
            }
            // Replaces the current check without touching the stack, so the replaced check is not
            // saved for a later restore.
            set
            {
                this._canExecute = value;
            }
        }

        public void Execute(object parameter)
        {
            // With no handler, executing does nothing.
            if (_command != null)
                _command(parameter);
        }

        public bool CanExecute(object parameter)
        {
            // A missing check means the command is always enabled.
            return (_canExecute == null) || _canExecute(parameter);
        }

        #endregion
    }

    public class TextDelegateCommand : DelegateCommand
    {
        private string _name = String.Empty;
        private string _text = String.Empty;
        private string _commandTooltip = String.Empty;
        private string _iconName = String.Empty;
        private string _iconGrayName = String.Empty;
        private uint _commandGroup;
        private InputGestureCollection _inputGestures;

        /// <summary>
        /// Both constructors store the display data. This one also passes the delegates to the base
        /// class, while the other leaves them null until Delegate is called.
        /// </summary>
        public TextDelegateCommand(Action<Object> command, Func<Object, bool> canExecute = null,
            string commandName = "", uint commandGroup = 0,
            string commandText = "", string commandTooltip = "",
            string iconName = "", string iconGrayName = "")
            : base(command, canExecute)
        {
            this._name = commandName;

            this._commandGroup = commandGroup;
            this._text = commandText;
            this._commandTooltip = commandTooltip;

            _iconName = iconName;
            _iconGrayName = iconGrayName;
        }

        public TextDelegateCommand(string commandName = "", uint commandGroup = 0,
            string commandText = "", string commandTooltip = "",
            string iconName = "", string iconGrayName = "")
            : base()
        {
            this._name = commandName;

            this._commandGroup = commandGroup;
            this._text = commandText;
            this._commandTooltip = commandTooltip;

            _iconName = iconName;
            _iconGrayName = iconGrayName;
        }

        /// <summary>
        /// Свойство, описывающее имя команды
        /// </summary>
        public string Name
        {
            get
            {
                return this._name;
            }
            set
            {
                this._name = value;
            }
        }
        /// <summary>
        /// Свойство, описывающее принадлежность команды к той или иной группе
        /// </summary>
        public UInt32 CommandGroup
        {
            get
            {
                return this._commandGroup;
            }
            set
            {
                this._commandGroup = value;
            }
        }
        /// <summary>
        /// Свойство, описывающее текст команды (для отображения в меню или на кнопке и т.д)
        /// </summary>
        public String Text
        {
            get
            {
                return this._text;
            }
            set
            {
                this._text = value;
            }
        }
        /// <summary>
        /// Всплывающая подсказка
        /// </summary>
        public String CommandTooltip
        {
            get
            {
                return this._commandTooltip;
            }
            set
            {
                this._commandTooltip = value;
            }
        }
        /// <summary>
        /// Свойство для задания пути к иконке для кнопки команды
        /// </summary>
        public String IconName
        {
            get
            {
                return this._iconName;
            }
            set
            {
                this._iconName = value;
            }
        }
        /// <summary>
        /// Свойство для задания пути к иконке серого цвета для кнопки команды
        /// </summary>
        public String IconGrayName
        {
            get
            {
                return this._iconGrayName;
            }
            set
            {
                this._iconGrayName = value;
            }
        }
        /// <summary>
        /// Иконка в зависимости от активности команды
        /// </summary>
        public String CommandIcon
        {
            get
            {
                // Worked out on each read: IconName while CanExecute(null) is true, IconGrayName
                // otherwise. Nothing here raises a change notification for it.
                if (CanExecute(null))
                {
                    return IconName;
                }
                else
                {
                    return IconGrayName;
                }
            }
        }
        /// <summary>
        /// Свойство, содержащее горячие клавиши для спец. команд (меню)
        /// </summary>
        public InputGestureCollection InputGestures
        {
            get
            {
                // Created on first read, and again after null is assigned, so the getter never
                // returns null.
                if (this._inputGestures == null)
                {
                    this._inputGestures = new InputGestureCollection();
                }
                return this._inputGestures;
            }
            set
            {
                this._inputGestures = value;
            }
        }
    }

    public class CheckableDelegateCommand : TextDelegateCommand
    {
        private bool _isChecked;

        /// <summary>
        /// Neither constructor passes icon keys, so both icon names stay empty.
        /// </summary>
        public CheckableDelegateCommand(Action<Object> command, Func<Object, bool> canExecute = null,
            string commandName = "", uint commandGroup = 0,
            string commandText = "", string commandTooltip = "")
            : base(command, canExecute, commandName, commandGroup, commandText, commandTooltip)
        {

        }

        public CheckableDelegateCommand(string commandName = "", uint commandGroup = 0,
            string commandText = "", string commandTooltip = "")
            : base(commandName, commandGroup, commandText, commandTooltip)
        {

        }

        /// <summary>
        /// Выбрана ли команда
        /// </summary>
        public Boolean IsChecked
        {
            get
            {
                return this._isChecked;
            }
            set
            {
                // Any assignment, even of the same value, runs the handler with the command itself
                // as parameter when its check allows. The new value is stored first, so the
                // handler can read it.
                this._isChecked = value;
                if (CanExecute(this))
                {
                    Execute(this);
                }
            }
        }
    }

    public class TextLabelDelegateCommand : TextDelegateCommand
    {
        public TextLabelDelegateCommand(string commandName = "", string commandText = "", string commandTooltip = "")
            : base(commandName, 0, commandText, commandTooltip)
        {

        }

        /// <summary>
        /// Both overrides discard their arguments. A label command therefore keeps no handler and
        /// no check: it stays enabled and Execute does nothing, unless CanExecuteCommand is set.
        /// </summary>
        public override void Delegate(Action<object> command)
        {

        }

        public override void Delegate(Action<object> command, Func<object, bool> canExecute)
        {

        }
    }
}
