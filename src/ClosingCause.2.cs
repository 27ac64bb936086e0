namespace Garrino.Efir.Communication
{
	/// <summary>
	/// Why a session was closed. NotSpecified is explicitly zero, the default for an unset value;
	/// the rest follow in declared order, so reordering changes their numeric values.
	/// </summary>
	public enum ClosingCause
	{
	  /// <summary>
	  /// Причина не указана
	  /// </summary>
	  NotSpecified = 0,
	  /// <summary>
	  /// Закрытие соединений при остановке Сервиса
	  /// </summary>
	  StoppingService,
	  /// <summary>
	  /// Ошибка начальной отправки
	  /// </summary>
	  BeginSendErr,
	  /// <summary>
	  /// Ошибка отправки
	  /// </summary>
	  EndSendErr,
	  /// <summary>
	  /// Пользовательское закрытие соединения
	  /// </summary>
	  EndSendUserCosedConnection,
	  /// <summary>
	  /// Ошибка начального получения
	  /// </summary>
	  BeginRecieveErr,
	  /// <summary>
	  /// Ошибка получения
	  /// </summary>
	  EndRecieveErr,
	  /// <summary>
	  /// Пользовательское закрытие соединения
	  /// </summary>
	  EndRecieveUserCosedConnection,
	  /// <summary>
	  /// Некорректный заголовок
	  /// </summary>
	  BadCommandHeader,
	  /// <summary>
	  /// Некорректный пакет
	  /// </summary>
	  IllegalCommandPacket,
	  /// <summary>
	  /// Переполнение очереди на отправку
	  /// </summary>
	  UserOnlineQueueFull,
	  /// <summary>
	  /// Соединение разорвано оператором
	  /// </summary>
	  ModuleDisconnection
	}
}
