# Part of the Iris Bot stand-in (see ../iniciar_unificado.py): SYNEVIA recognises a bot folder by
# its start script and this iris_control folder.
